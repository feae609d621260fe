using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using System;
using ILRewriteProfilerHelper;
using System.Reflection;
using System.Diagnostics;
using System.Data;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    /// <summary>
    /// Wrappers for IDbCommand execution. They report the SQL text at entry and the backend name at
    /// exit, and any exception from the real command reaches the caller after the exit event.
    /// </summary>
    public class IDbCommandCallout
    {

        private const String CalloutName = "IDbCommandCallout";

        public static Object ExecuteReader(Object @this, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(0, "Inside wrapper for ExecuteReader.");
            Type classType = @this.GetType();
            long isCallout = 0;
            UInt64 functionId = 0x00;
            long startTicks = 0;
            DateTime utStartTime = new DateTime(1970, 1, 1, 0, 0, 0);

            NativeHelperBase.Log(0, "After initialization in Wrapper of ExecuteReader.");
            try
            {
                functionId = (UInt64)functionInfo;
                isCallout = NativeMethods.isCallOut(functionId);
                NativeHelperBase.Log(0, "Callout is " + isCallout.ToString());

                IntPtr tlsData = HelperThreadLocal.getTlsData(); // tlsData may be null at the first time, where there is no ND header.
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteReader.");
                if (isCallout != 0)
                {

                    // CommandText is read through reflection on the runtime type, so this works
                    // for any provider's command class. A type without that property throws here,
                    // and the catch that follows handles it.
                    string stmt = (string)classType.GetProperty("CommandText").GetValue(@this, null);

                    // Statements are cut to 2048 characters before being sent to the native agent.
                    // Null or empty text is passed through unchanged.
                    if (!String.IsNullOrEmpty(stmt) && stmt.Length > 2048)
                    {
                        stmt = stmt.Substring(0, 2048);
                    }

                    // while writing - not taken care of forking model

                    startTicks = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond;
                    
                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                    NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_BEGIN, stmt, Constant.INVALID_RET_CODE, startTicks, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retEncFp, 0, 0);
                }
            }
            catch (Exception ex)
            {

                if (NativeMethods.getLogLevel() >= 0)
                {
                    Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + line);
                }

            }

            NativeHelperBase.Log(0, "Before target method call of ExecuteReader");

            Object qresult = 0;
            // A database error is kept and thrown again once the exit event is sent.
            ExceptionDispatchInfo failure = null;
            try
            {
                qresult = ((IDbCommand)@this).ExecuteReader();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }

            NativeHelperBase.Log(0, "After target method call of ExecuteReader");
            try
            {


                long duration = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond - startTicks;
                IntPtr tlsData = HelperThreadLocal.getTlsData(); // tlsData should not be null here, as it is a backend network call

                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteReader.");

                int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                // The exit event pairs the entry event, so it is sent only for a callout.
                if (isCallout != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retEncFp, 0, 0);
            }
            catch (Exception ex)
            {
                Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + line);
            }

            failure?.Throw();
            return qresult;
        }
        /// <summary>
        /// Same flow as ExecuteReader, but it returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        public static int ExecuteNonQuery(Object @this, int opCode, int mdToken, int functionInfo)
        {
            Type classType = @this.GetType();
            long isCallout = 0;
            UInt64 functionId = 0x00;
            long startTicks = 0;
            DateTime utStartTime = new DateTime(1970, 1, 1, 0, 0, 0);

            NativeHelperBase.Log(0, "After initialization in Wrapper of ExecuteNonQuery.");
            try
            {
                functionId = (UInt64)functionInfo;
                isCallout = NativeMethods.isCallOut(functionId);
                NativeHelperBase.Log(0, "Callout is " + isCallout.ToString());

                IntPtr tlsData = HelperThreadLocal.getTlsData(); // tlsData may be null at the first time, where there is no ND header.
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteNonQuery.");
                if (isCallout != 0)
                {

                    string stmt = (string)classType.GetProperty("CommandText").GetValue(@this, null);

                    // The text is truncated to the same 2048-character limit as ExecuteReader.
                    if (!String.IsNullOrEmpty(stmt) && stmt.Length > 2048)
                    {
                        stmt = stmt.Substring(0, 2048);
                    }

                    // while writing - not taken care of forking model

                    startTicks = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond;

                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                    NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_BEGIN, stmt, Constant.INVALID_RET_CODE, startTicks, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retEncFp, 0, 0);
                }
            }
            catch (Exception ex)
            {

                if (NativeMethods.getLogLevel() >= 0)
                {
                    Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + line);
                }

            }
            //allow execution of target method
            int retvalue = 0;
            // Exceptions from the command are thrown again after the exit event.
            ExceptionDispatchInfo failure = null;
            try
            {
                retvalue = ((IDbCommand)@this).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            //compute duration
            try
            {


                long duration = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond - startTicks;
                IntPtr tlsData = HelperThreadLocal.getTlsData(); // tlsData should not be null here, as it is a backend network call

                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteNonQuery.");

                int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                // As in ExecuteReader, only a callout's entry event gets an exit event.
                if (isCallout != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retEncFp, 0, 0);
            }
            catch (Exception ex)
            {
                Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + line);
            }

            failure?.Throw();
            return retvalue;
        }

    }
}
