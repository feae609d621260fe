/*
 * Wraps a call to a public instance Execute method on the object passed as This, running it by
 * reflection with the connection and cancellation token and returning its result. Before the call
 * it sends a begin event through NativeMethods.SendToNDC_Bridge with a start time in milliseconds.
 * After the call it sends an end event with the elapsed time, even when the target threw. Errors
 * while sending either event are only logged, and an exception from the target is thrown again
 * once the end event has been attempted.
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
    public static class MongoDBCallout
    {
       // f u n c t i o n    I n f o             P t r :    U n i q u e    F u n c t i o n    I D    f o r   P r o f i l e r
         public static Object  Execute(Object  This, Object connection, Object cancellationToken, int opCode, int mdToken, int functionInfo)
       {
            NativeHelperBase.Log(0, "Inside the wrapper Execute of class mongoDB");
            // This must not be null: GetType runs before any try, so a null target throws here and
            // no event is sent.
            Type t = This.GetType();
            Object cancllToken = cancellationToken;
           
            ulong finfoPtr = 0;
            long startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                finfoPtr = (ulong)functionInfo;
                long isCallOut = NativeMethods.isCallOut(finfoPtr);
               
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(2, "After getting TLSdata in Wrapper of Execute");
               
                // Milliseconds since the Unix epoch: a tick is 100 ns, so 10,000 ticks make 1 ms.
                // If an earlier step in this try throws, startTime stays 0 and the end event's
                // duration becomes the whole epoch time.
                startTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                NativeHelperBase.Log(2, "Before SendToNDC_Bridge");
                int retVal = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN,
                                               "",
                                               Constant.INVALID_RET_CODE, startTime ,
                                               (ulong)Thread.CurrentThread.ManagedThreadId , 0, null, null, 0 , null, ref retVal,retVal,0);           
            }
            catch (Exception ex)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNum);
                }
            }

            NativeHelperBase.Log(2, "Before target method call of Execute");
            Object retObject = null;
            ExceptionDispatchInfo failure = null;

            // The lookup is by name alone, so the type must have a single public instance Execute;
            // more overloads make GetMethod throw AmbiguousMatchException, and this line has no
            // catch around it.
            MethodInfo currMethod = t.GetMethod("Execute", BindingFlags.Public | BindingFlags.Instance);
            if (currMethod != null)
            {
                NativeHelperBase.Log(0, "currMethod not null.");
                // An exception from the target is kept, unwrapped, and thrown again after the end
                // event.
                try
                {
                    retObject = currMethod.Invoke(This, BindingFlags.DoNotWrapExceptions, null, new Object[] { connection, cancllToken }, null);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
            }

            else{
                // With no matching method the target does not run, no exception is kept, and the
                // wrapper returns null after the end event.
                NativeHelperBase.Log(0, "currMethod is definitely null.");   
            }
 
            NativeHelperBase.Log(2, "After target method call of Execute");
            try
            {
                long endTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                long duration = endTime - startTime;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int retVals = 0;
                // The end event puts duration in the slot where the begin event put startTime, and
                // puts startTime in the later slot, which the begin event left at 0.
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_END,
                                                NativeHelperBase.ND_BE_NAME,
                                                Constant.INVALID_RET_CODE, duration,
                                                (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, null,ref retVals,retVals,0);
                NativeHelperBase.Log(2, "After calling SendToNDC_Bridge in wrapper of Execute");
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNum);
            }
            // Throw keeps the target's original stack trace, and it runs only after the end event
            // has been attempted.
            failure?.Throw();
            return retObject;
        }
    }
}
