/*
 * Wraps a parameterless ExecuteReader on the command object passed as This, calling it by
 * reflection and returning the reader it produces. Around the call it sends begin and end events
 * through NativeMethods.SendToNDC_Bridge, timing the call in milliseconds since the Unix epoch.
 * Errors while sending either event are logged and dropped. An error from the lookup or from the
 * call itself is captured, the end event is still sent, and then that error is thrown again.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper;
using System;
using System.Threading;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    public static class NpgsqlCallout
    {
        // f u n c t i o n    I n f o             P t r :    U n i q u e    F u n c t i o n    I D    f o r   P r o f i l e r

        public static Object ExecuteReader(Object This, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(0, "Inside the wrapper ExecuteReader of class NpgsqlCommand");
            // There is no null check, so a null This throws here, before the begin event.
            Type t = This.GetType();

            ulong finfoPtr = 0;
            long startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            NativeHelperBase.Log(2, "After Initialisation of ExecuteReader of class NpgsqlCommand");

            try
            {
                finfoPtr = (ulong)functionInfo;
                long isCallOut = NativeMethods.isCallOut(finfoPtr);

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(2, "After getting TLSdata in Wrapper of ExecuteReader");

                startTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                NativeHelperBase.Log(2, "Before SendToNDC_Bridge");

                int retVal = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN,
                                                "",
                                                Constant.INVALID_RET_CODE, startTime,
                                                (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null,ref retVal,retVal, 0);
            }
            catch (Exception ex)
            {
                // Begin-step errors are logged only when the native log level is 0 or more, while
                // the end step below logs without that check.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    // GetFrame(0) is the frame where the exception was thrown; without debug
                    // symbols GetFileLineNumber gives 0.
                    int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in Npgsql : " + ex.Message + "-----line no=" + lineNum);
                }
            }

            NativeHelperBase.Log(2, "Before target method call of ExecuteReader");
            Object retObject = null;
            ExceptionDispatchInfo failure = null;
 
            MethodInfo currMethod = null;
            try
            {
                // An empty Type array matches only the overload with no parameters, so
                // ExecuteReader overloads that take parameters do not make the lookup ambiguous.
                // Because the lookup sits inside this try, a lookup error is also captured in
                // failure and thrown again after the end event.
                currMethod = t.GetMethod
                                            (
                                                "ExecuteReader",
                                                BindingFlags.Public | BindingFlags.Instance,
                                                null,
                                                new Type[] { },
                                                null
                                            );
                if (currMethod != null)
                {
                    // Any exception from the reader is logged, the end event is still sent, and
                    // then the exception is thrown again, unwrapped, to the caller.
                    retObject = currMethod.Invoke(This, BindingFlags.DoNotWrapExceptions, null, new Object[] { }, null);
                }
                else
                { 
                    // With no such method, no reader is produced and null is returned after the
                    // end event.
                    NativeHelperBase.Log(0, "currMethod is definitely null.");
                }
                NativeHelperBase.Log(2, "After target method call of ExecuteReader");
            }
            catch (Exception ex)
            {
                NativeHelperBase.Log(0, "Exception in Npgsql : " + ex.Message);
                failure = ExceptionDispatchInfo.Capture(ex);
            }

            try
            {
                long endTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                // Example: startTime 1,000 and endTime 1,250 give a duration of 250 ms. If the
                // begin step failed early, startTime is 0 and duration equals endTime.
                long duration = endTime - startTime;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int retVals = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_END,
                                               NativeHelperBase.ND_BE_NAME,
                                               Constant.INVALID_RET_CODE, duration,
                                               (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, null,ref retVals , retVals ,0);
                NativeHelperBase.Log(2, "After calling SendToNDC_Bridge in wrapper of ExecuteReader");
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNum);
            }

            // Throws the captured exception again with its first stack trace, so the caller sees
            // the reader's own exception type.
            failure?.Throw();
            return retObject;
        }
    }
}
