/*
 * Wrappers around DbCommand execution that bracket each call with a CALLOUT_BEGIN and a
 * CALLOUT_END record, sent through NativeMethods.SendToNDC_Bridge with the thread-local data
 * pointer from HelperThreadLocal and the managed thread id. The functionInfo argument is widened
 * to ulong and passed to isCallOut. ExecuteNonQuery and ExecuteScalar send the begin record only
 * when that check is nonzero, and it carries the command text. The begin record holds a Unix-epoch
 * millisecond timestamp and the end record holds the elapsed milliseconds. Failures while
 * reporting are caught and logged, so they never reach the caller.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using System;
using System.Data;
using ILRewriteProfilerHelper;
using System.Data.SqlClient;
using System.Reflection;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Data.Common;

namespace Callouts
{
    // Declaring the callout
    public static class DbCommandCallout
    {
        private const string CalloutName = "DbCommandCallout";


        /// <summary>
        /// Takes the command as object plus the intercepted call's arguments. It reads the clock
        /// and sends the begin record without calling isCallOut's result into account, then sends
        /// the end record and returns null.
        /// </summary>
        public static Object ExecuteDbDataReader(object @this, int behavior, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(2, "Inside the wrapper of ExecuteDbDataReader of class DBCommand");

            // A direct cast, so a non-DbCommand argument throws InvalidCastException here, outside
            // both try blocks.
            DbCommand cmd = (DbCommand)@this;
            ulong fiValue = 0;
            long t1 = 0;
            // Subtracting this epoch from UtcNow and dividing ticks by 10,000 gives Unix
            // milliseconds; for example, 2,000,000 ticks become 200 ms.
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            try
            {
                // Assigned inside the try so that the end-record block below still has a value, 0,
                // if anything earlier fails.
                fiValue = (ulong)functionInfo;

                long isCallOut = NativeMethods.isCallOut(fiValue);

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                int flags = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
                                                   Constant.INVALID_RET_CODE, t1,
                                                    (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                    0, null, null, 0, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                // In this block a logging failure is reported only when the native log level is
                // zero or higher, while the end-record catch below logs unconditionally.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    // GetFileLineNumber returns 0 when no debug symbols are loaded, so the logged
                    // line number can be 0.
                    int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + e.Message + "-----line no=" + lineNo);
                }
            }

            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                long serviceTime = t2 - t1;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                // Without thread-local data no end record is sent, and the method returns early.
                if (tlsDataPtr == IntPtr.Zero)
                {
                    return null;
                }
                int ec = 0;
                int flags = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, "",
                                        Constant.INVALID_RET_CODE, serviceTime,
                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                        ec, null, null, 0, null, ref flags, 0, 0);

            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }




            return null;

        }

        /// <summary>
        /// Runs the real ExecuteNonQuery between the two records and returns its row count
        /// unchanged.
        /// </summary>
        public static  int ExecuteNonQuery(object @this, int opCode, int mdToken, int functionInfo)
        {
            // CommandText is read through reflection on the runtime type, so the property of the
            // actual provider class is used.
            Type command = @this.GetType();
            ulong fiValue = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            try
            {
                fiValue = (ulong)functionInfo;
                long isCallOut = NativeMethods.isCallOut(fiValue);
                
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                // isCallOut gates only the begin record. When it is zero, t1 stays 0 and the end
                // block below still runs.
                if (isCallOut != 0)
                {
                    // A null command text passes through unchanged, because the length check is
                    // guarded by IsNullOrEmpty.
                    string queryText = (string)command.GetProperty("CommandText").GetValue(@this, null);
                    // truncating to 2048 characters because of the byte limitation of the queryText.
                    if (!(string.IsNullOrEmpty(queryText)) && queryText.Length > 2048)
                    {
                        // Keeps the first 2048 characters; a 3000-character query is cut to
                        // characters 0 through 2047.
                        queryText = queryText.Substring(0, 2048);
                    }
                   
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, queryText,
                           Constant.INVALID_RET_CODE, t1,
                            (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                            0, null, null, 0, null, ref flags, 0, 0);
                }

            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + e.Message + "-----line no=" + lineNo);
                }
            }
            int returnValue = 0;
            // Called outside any try block, so a database exception propagates to the caller and
            // no end record is sent for that call.
            returnValue = ((DbCommand)@this).ExecuteNonQuery();
            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                // Elapsed time in whole milliseconds between the two clock reads; both are
                // truncated to milliseconds, so sub-millisecond calls report 0.
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                // The end record carries NativeHelperBase.ND_BE_NAME in the text slot, where the
                // begin record carried the query.
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                       Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, 0, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
            return returnValue;
        }


        /// <summary>
        /// Mirrors ExecuteNonQuery step for step, but returns the object from the real
        /// ExecuteScalar.
        /// </summary>
        public static Object ExecuteScalar(object @this, int opCode, int mdToken, int functionInfo)
        {
            Type command = @this.GetType();
            ulong fiValue = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            try
            {
                fiValue = (ulong)functionInfo;
                long isCallOut = NativeMethods.isCallOut(fiValue);

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                if (isCallOut != 0)
                {

                    // Uses the same reflection lookup and 2048-character cap as ExecuteNonQuery.
                    string queryText = (string)command.GetProperty("CommandText").GetValue(@this, null);
                    // truncating to 2048 characters because of the byte limitation of the queryText.
                    if (!(string.IsNullOrEmpty(queryText)) && queryText.Length > 2048)
                    {
                        queryText = queryText.Substring(0, 2048);
                    }
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, queryText,
                           Constant.INVALID_RET_CODE, t1,
                            (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                            0, null, null, 0, null, ref flags, 0, 0);
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + e.Message + "-----line no=" + lineNo);
                }
            }
            Object returnValue = null;
            // As with ExecuteNonQuery, exceptions from the command escape here before the end
            // record is sent.
            returnValue = ((DbCommand)@this).ExecuteScalar();
            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                       Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, 0, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
            // The scalar from the real call is passed back untouched, including null when the
            // query yields no rows.
            return returnValue;
        }



    }
}
