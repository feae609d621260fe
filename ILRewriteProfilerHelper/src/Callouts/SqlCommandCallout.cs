/*
 * Wraps SQL command calls so that each one is timed and reported to a native bridge. Each public
 * static method takes the command instance, any behaviour arguments and a function-info value, and
 * asks NativeMethods.isCallOut whether that function is tracked. When it is, the method reads
 * CommandText, cuts it to 2048 characters and sends a begin event with a millisecond timestamp. It
 * then runs the real command method, found by reflection in most wrappers, holds any exception,
 * and sends an end event with the duration and the begin time. Only after that does it rethrow the
 * held exception or return the result, and the value from the entry step decides whether either
 * event is sent.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

using System.Diagnostics;
using ILRewriteProfilerHelper;
using System.Reflection;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    /// <summary>
    /// Holds only static wrappers that share no fields. Each call keeps its tracking result, start
    /// time and function id in locals of its own.
    /// </summary>
    public static class SqlCommandCallout
    {
        const string CalloutName = "SqlCommand";

        public static object RunExecuteReader(object @this, int cmdBehavior, int runBehavior, bool returnStream, string method, int opCode, int mdToken, int functionInfo)
        {

            NativeHelperBase.Log(0, "Inside wrapper for RunExecuteReader.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 36, "RunExecuteReader");
            // The runtime type is used, so both the CommandText lookup and the search for the
            // target run against whatever command class @this actually is.
            Type currCalloutInfo = @this.GetType();
            // Stays 0 unless isCallOut succeeds and returns nonzero, and 0 stops both the begin
            // and the end event.
            long res = 0;
            UInt64 functionInfoLong = 0;

            // Stays 0 when no begin event is sent. The end step subtracts it from the current
            // time.
            long beginTime = 0;
            // Unix epoch reference. Subtracting it from DateTime.UtcNow gives ticks since 1970,
            // and dividing by TicksPerMillisecond (10,000) gives milliseconds: 15,000,000 ticks
            // become 1500 ms.
            DateTime epochStartTs = new DateTime(1970, 1, 1, 0, 0, 0);




            NativeHelperBase.Log(0, "After initialization in Wrapper of RunExecuteReader.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 48, "RunExecuteReader");

            try
            {
                // Widens the 32-bit id to the 64-bit form that the native calls take. The same
                // value goes to isCallOut and to both SendToNDC_Bridge calls.
                functionInfoLong = (UInt64)functionInfo;
                // Any exception thrown between here and the begin event is caught below, so an
                // instrumentation failure does not stop the target from running.
                res = NativeMethods.isCallOut(functionInfoLong);
                NativeHelperBase.Log(0, "Callout is " + res.ToString(), "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 62, "RunExecuteReader");

                // This handle is scoped to the try block, so the end step fetches the thread-local
                // data again instead of reusing it.
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of RunExecuteReader.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 65, "RunExecuteReader");
                if (res != 0)
                {
                    // Read through reflection, so any command type with a public CommandText
                    // string property works. If the property is missing, GetProperty returns null
                    // and GetValue throws; that exception lands in the catch and the begin event
                    // is skipped.
                    String queryString = (String)currCalloutInfo.GetProperty("CommandText").GetValue(@this, null);

                    // Caps the SQL text sent to the bridge. A 5000-character command is cut to its
                    // first 2048 characters, while null, empty or shorter text passes through
                    // unchanged.
                    if (!string.IsNullOrEmpty(queryString) && queryString.Length > 2048)
                    {
                        queryString = queryString.Substring(0, 2048);
                    }


                    // Taken just before the begin event. It is reused later both to compute the
                    // duration and as the begin-time field of the end event.
                    beginTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                    int returnCode = 0;
                    // Begin event: header type CALLOUT_BEGIN, the query text,
                    // Constant.INVALID_RET_CODE in the return-code slot, the start time in ms and
                    // the managed thread id, with zero or null in the other slots. returnCode is
                    // passed by reference but not read afterwards.
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_BEGIN, queryString, Constant.INVALID_RET_CODE, beginTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref returnCode, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Entry failures are logged only when the native log level is zero or more. Either
                // way, execution goes on to the target call.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    // Built with file info so that the top frame's line can be logged.
                    // GetFileLineNumber gives 0 when no symbol data is available.
                    StackTrace st = new StackTrace(ex, true);
                    StackFrame stTop = st.GetFrame(0);
                    int lineNumber = stTop.GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 96, "RunExecuteReader");
                }
            }
            NativeHelperBase.Log(0, "Before target method call of RunExecuteReader", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 104, "RunExecuteReader");
            // Stays null if the target is not found. The caller then receives null and no
            // exception.
            object ret = null;
            // Holds the target's exception so that the end event can be sent before it is thrown
            // again.
            ExceptionDispatchInfo failure = null;


            // The runtime type has several non-public RunExecuteReader overloads, so the one
            // taking the four forwarded arguments is picked by its parameter count.
            MethodInfo currMethod = currCalloutInfo.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(m => m.Name == "RunExecuteReader" && m.GetParameters().Length == 4);

            if (currMethod != null)
            {
                NativeHelperBase.Log(0, "currMethod not null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 124, "RunExecuteReader");

                // An exception from the target is kept, unwrapped, and thrown again after the exit
                // event.
                try
                {
                    // DoNotWrapExceptions makes Invoke throw the target's own exception rather
                    // than a TargetInvocationException, so the caller sees the same exception the
                    // real method would raise. The four arguments are boxed in the order of the
                    // target's parameters.
                    ret = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new object[] { cmdBehavior, runBehavior, returnStream, method }, null);
                }
                catch (Exception ex)
                {
                    // Capture keeps the original stack trace, so the later Throw does not reset it
                    // to this wrapper.
                    failure = ExceptionDispatchInfo.Capture(ex);
                }


            }
            else
            {
                NativeHelperBase.Log(0, "currMethod is definitely null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 130, "RunExecuteReader");
            }
            NativeHelperBase.Log(0, "After target method call of RunExecuteReader", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 134, "RunExecuteReader");

            try
            {
                // The exit event is sent only when the entry branch ran and set beginTime.
                long endTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                // Elapsed time in ms. A begin at 1,700,000,000,000 and an end at 1,700,000,000,250
                // give 250.
                long duration = endTime - beginTime;
                // Fetched again because the handle from the entry step was local to the first try
                // block.
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of RunExecuteReader.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 144, "RunExecuteReader");

                int returnCode = 0;
                // End event: NativeHelperBase.ND_BE_NAME takes the text slot that held the SQL
                // text on the begin event. The duration takes the time slot, and beginTime fills
                // the later slot that was 0 on the begin event.
                if (res != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, beginTime, null, ref returnCode, 0, 0);
            }
            catch (Exception ex)
            {

                // Unlike the entry handler, this one logs whatever the native log level is.
                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 151, "RunExecuteReader");
            }
            // Thrown after the end event so that failed commands are timed too. With no failure
            // this does nothing and ret is returned.
            failure?.Throw();
            return ret;

        }
        /// <summary>
        /// Stands in for ExecuteScalar. The call is forwarded to the parameterless ExecuteScalar,
        /// public or not, found by reflection. It returns null when no such method exists.
        /// </summary>
        public static object ExecuteScalar(object @this, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(0, "Inside wrapper for ExecuteScalar.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 169, "ExecuteScalar");
            // Runtime type of the command. Both CommandText and the parameterless ExecuteScalar
            // are looked up on it.
            Type currCalloutInfo = @this.GetType();
            long res = 0;
            UInt64 functionInfoLong = 0;

            long beginTime = 0;
            DateTime epochStartTs = new DateTime(1970, 1, 1, 0, 0, 0);




            NativeHelperBase.Log(0, "After initialization in Wrapper of ExecuteScalar.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 181, "ExecuteScalar");

            try
            {
                functionInfoLong = (UInt64)functionInfo;
                // As in RunExecuteReader, a zero result means neither a begin nor an end event for
                // this call.
                res = NativeMethods.isCallOut(functionInfoLong);
                NativeHelperBase.Log(0, "Callout is " + res.ToString(), "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 195, "ExecuteScalar");

                IntPtr tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteScalar.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 198, "ExecuteScalar");
                if (res != 0)
                {
                    // CommandText is read before the target runs, so the reported text is the one
                    // in effect when execution starts.
                    String queryString = (String)currCalloutInfo.GetProperty("CommandText").GetValue(@this, null);

                    // Same 2048-character cap as in the other wrappers: longer text keeps only its
                    // first 2048 characters.
                    if (!string.IsNullOrEmpty(queryString) && queryString.Length > 2048)
                    {
                        queryString = queryString.Substring(0, 2048);
                    }


                    beginTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                    int returnCode = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_BEGIN, queryString, Constant.INVALID_RET_CODE, beginTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref returnCode, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Same gate as the other entry handlers: log only at native log level zero or
                // above.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    StackTrace st = new StackTrace(ex, true);
                    StackFrame stTop = st.GetFrame(0);
                    int lineNumber = stTop.GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 229, "ExecuteScalar");
                }
            }
            NativeHelperBase.Log(0, "Before target method call of ExecuteScalar", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 237, "ExecuteScalar");
            // The caller gets null both when no target is found and when the scalar itself is
            // null, so the two cases look alike from outside.
            object ret = null;
            ExceptionDispatchInfo failure = null;


            // Public and non-public instance methods are searched for the parameterless overload.
            MethodInfo currMethod = currCalloutInfo.GetMethod("ExecuteScalar", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null);

            if (currMethod != null)
            {
                NativeHelperBase.Log(0, "currMethod not null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 257, "ExecuteScalar");

                // A failure of the target is thrown again, unwrapped, after the exit event.
                try
                {
                    // The empty argument array matches the parameterless overload that the empty
                    // Type[] filter chose.
                    ret = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new object[] {  }, null);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }


            }
            else
            {
                NativeHelperBase.Log(0, "currMethod is definitely null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 263, "ExecuteScalar");
            }
            NativeHelperBase.Log(0, "After target method call of ExecuteScalar", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 267, "ExecuteScalar");

            try
            {
                long endTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                // Measured after the target returns or fails, so a failed execution is still timed
                // up to the moment it threw.
                long duration = endTime - beginTime;
            
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteScalar.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 277, "ExecuteScalar");

                int returnCode = 0;
                // The same res check as at entry keeps begin and end events paired for each
                // tracked call.
                if (res != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, beginTime, null, ref returnCode, 0, 0);
            }
            catch (Exception ex)
            {

                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 284, "ExecuteScalar");
            }
            // The exception from ExecuteScalar surfaces here, after the exit event, with its
            // original stack trace.
            failure?.Throw();
            return ret;

        }

        /// <summary>
        /// Stands in for the parameterless ExecuteReader and passes the reader back as object.
        /// Unlike ExecuteScalar and ExecuteNonQuery, it looks up the target among public instance
        /// methods only, and it logs its entry at level 2 rather than 0.
        /// </summary>
        public static Object ExecuteReader(Object @this, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(2, "Inside wrapper for ExecuteReader.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 301, "ExecuteReader");
             Type currCalloutInfo = @this.GetType();
            long res = 0;

            UInt64 functionInfoLong = 0;

            long beginTime = 0;
            DateTime epochStartTs = new DateTime(1970, 1, 1, 0, 0, 0);




            try
            {
                functionInfoLong = (UInt64)functionInfo;
                // The result is not logged here, unlike in some of the other wrappers, but a
                // nonzero value still gates both events.
                res = NativeMethods.isCallOut(functionInfoLong);

                IntPtr tlsData = HelperThreadLocal.getTlsData();
                if (res != 0)
                {
                    String queryString = (String)currCalloutInfo.GetProperty("CommandText").GetValue(@this, null);

                    if (!string.IsNullOrEmpty(queryString) && queryString.Length > 2048)
                    {
                        queryString = queryString.Substring(0, 2048);
                    }



                    // Start time in ms since 1970. The same value is later subtracted from the end
                    // time and sent again with the end event.
                    beginTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                    int returnCode = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_BEGIN, queryString, Constant.INVALID_RET_CODE, beginTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref returnCode, 0, 0);
                }
            }
            catch (Exception ex)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    StackTrace st = new StackTrace(ex, true);
                    StackFrame stTop = st.GetFrame(0);
                    int lineNumber = stTop.GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 357, "ExecuteReader");
                }
            }
            object ret = null;
            ExceptionDispatchInfo failure = null;
            NativeHelperBase.Log(0, "Before method call", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 368, "ExecuteReader");
            // Public plus Instance with an empty Type[] finds only the public parameterless
            // overload. If the runtime type has none, currMethod is null and the wrapper returns
            // null.
            MethodInfo currMethod= currCalloutInfo.GetMethod("ExecuteReader",BindingFlags.Public | BindingFlags.Instance, null, new Type[]{},null);
            if (currMethod != null)
            {
                NativeHelperBase.Log(0, "After GetMethod"+currMethod.Name, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 379, "ExecuteReader");
                // Exceptions from the reader call are thrown again, unwrapped, after the exit
                // event.
                try
                {
                    // The reader is returned unread, so the end event times only the call that
                    // opens it, not the later reading of rows.
                    ret = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new object[] { }, null);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
            }
            else
            {
                NativeHelperBase.Log(0, "currMethod is definitely null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 384, "ExecuteReader");
            }
            NativeHelperBase.Log(0, "After invoking ExecuteReader", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 386, "ExecuteReader");

            try
            {
                long endTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                // Here too the duration covers only the time until ExecuteReader returned the
                // reader.
                long duration = endTime - beginTime;
      
                IntPtr tlsData = HelperThreadLocal.getTlsData();
             
                int returnCode = 0;
                if (res != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, beginTime, null, ref returnCode, 0, 0);
            }
            catch (Exception ex)
            {

                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 402, "ExecuteReader");
            }
            // Rethrows the reader call's own exception only after the end event has been sent.
            failure?.Throw();
            return ret;
        }





        /// <summary>
        /// Stands in for ExecuteReader(CommandBehavior). Unlike the other wrappers, it calls
        /// SqlCommand.ExecuteReader directly rather than through reflection, passing cmdBehavior
        /// converted to CommandBehavior.
        /// </summary>
        public static  Object ExecuteReaderWithBehavior(Object @this, int cmdBehavior, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log( 2, "Inside wrapper for ExecuteReaderWithBehavior.","C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs",419, "ExecuteReaderWithBehavior");
            // Direct cast outside any try block. If @this is not a SqlCommand, an
            // InvalidCastException leaves the method before any event is sent.
            SqlCommand currCalloutInfo = (SqlCommand)@this;
			// The runtime type is still used for the reflective CommandText lookup, as in the
			// other wrappers.
			Type cmdType=@this.GetType();
            long res = 0;
		
            UInt64 functionInfoLong = 0;

            long beginTime = 0;
            DateTime epochStartTs = new DateTime(1970, 1, 1, 0, 0, 0);

        
          

            try
            {
                functionInfoLong = (UInt64)functionInfo;
                res = NativeMethods.isCallOut(functionInfoLong);

                IntPtr tlsData = HelperThreadLocal.getTlsData();
                // Nonzero only when isCallOut marked this function as tracked, and the same test
                // guards the end event below.
                if (res!= 0)
                {
                    String queryString = (String)cmdType.GetProperty("CommandText").GetValue(@this, null);

                    // Same cap: text over 2048 characters keeps only its first 2048, and other
                    // text is sent as is.
                    if (!string.IsNullOrEmpty(queryString) && queryString.Length > 2048)
                    {
                        queryString = queryString.Substring(0, 2048);
                    }



                    beginTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                    int returnCode = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_BEGIN, queryString, Constant.INVALID_RET_CODE, beginTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref returnCode, 0, 0);
                }
            }catch(Exception ex)
            {
                if(NativeMethods.getLogLevel() >= 0)
                {
                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 475, "ExecuteReaderWithBehavior");
                }
            }
            // Stays null only when ExecuteReader throws, and in that case the held exception is
            // rethrown before ret could be returned.
            object ret = null;
            ExceptionDispatchInfo failure = null;
          
            try
            {
                // An enum cast does no range check, so any int value reaches ExecuteReader
                // unchanged.
                ret = currCalloutInfo.ExecuteReader((CommandBehavior)cmdBehavior);
            }catch(Exception ex)
            {
                // The target's exception is logged here before it is held. The reflection-based
                // wrappers hold it without logging.
                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in target method for getResponse: " + ex.Message + "------line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 492, "ExecuteReaderWithBehavior");
                // Held so the end event still runs, then rethrown at the end of the method with
                // its original stack trace.
                failure = ExceptionDispatchInfo.Capture(ex);

            }

            try
            {
                long endTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                // Duration in ms from the begin time taken above. A call that opens its reader in
                // 30 ms reports 30.
                long duration = endTime - beginTime;
               
                IntPtr tlsData = HelperThreadLocal.getTlsData();
               
                int returnCode = 0; 
                if (res != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, beginTime, null, ref returnCode, 0, 0);
            }
            catch (Exception ex)
            {

                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 527, "ExecuteReaderWithBehavior");
            }
            // Rethrows any ExecuteReader failure after the end event; otherwise the open reader is
            // returned.
            failure?.Throw();
            return ret;
        }



        /// <summary>
        /// Stands in for ExecuteNonQuery. It returns the affected-row count from the parameterless
        /// ExecuteNonQuery, public or not, found by reflection.
        /// </summary>
        public static Int32 ExecuteNonQuery(Object @this, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(0, "Inside wrapper for ExecuteNonQuery.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 545, "ExecuteNonQuery");
          // Runtime type of the command. Both the CommandText property and the parameterless
          // ExecuteNonQuery are looked up on it.
          Type currCalloutInfo = @this.GetType();
            long res = 0;
            UInt64 functionInfoLong = 0;

            long beginTime = 0;
            DateTime epochStartTs = new DateTime(1970, 1, 1, 0, 0, 0);




            NativeHelperBase.Log(0, "After initialization in Wrapper of ExecuteNonQuery.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 557, "ExecuteNonQuery");


            try
            {
                functionInfoLong = (UInt64)functionInfo;
                 // As elsewhere, a nonzero result marks this call as tracked and enables both
                 // events.
                 res = NativeMethods.isCallOut(functionInfoLong);
                NativeHelperBase.Log(0, "Callout is " + res.ToString(), "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 571, "ExecuteNonQuery");

                IntPtr tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteNonQuery.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 574, "ExecuteNonQuery");
                if (res != 0)
                {
                    // Read before the target runs, so the begin event carries the statement about
                    // to execute.
                    String queryString = (String)currCalloutInfo.GetProperty("CommandText").GetValue(@this, null);

                    // Statements longer than 2048 characters are cut to that length before being
                    // sent.
                    if (!string.IsNullOrEmpty(queryString) && queryString.Length > 2048)
                    {
                        queryString = queryString.Substring(0, 2048);
                    }


                    beginTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                    int returnCode = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_BEGIN, queryString, Constant.INVALID_RET_CODE, beginTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref returnCode, 0, 0);
                }
            }
            catch (Exception ex)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    StackTrace st = new StackTrace(ex, true);
                    StackFrame stTop = st.GetFrame(0);
                    int lineNumber = stTop.GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 605, "ExecuteNonQuery");
                }
            }
            NativeHelperBase.Log(0, "Before target method call of ExecuteNonQuery", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 613, "ExecuteNonQuery");
            // Stays 0 when no parameterless ExecuteNonQuery is found, so the caller then sees zero
            // affected rows and no exception.
            Int32 ret = 0;
            ExceptionDispatchInfo failure = null;


            // Same search as in ExecuteScalar: public and non-public instance methods that take no
            // parameters.
            MethodInfo currMethod = currCalloutInfo.GetMethod("ExecuteNonQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null);

            if (currMethod != null)
            {
                NativeHelperBase.Log(0, "currMethod not null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 633, "ExecuteNonQuery");

                // The boxed result is unboxed to Int32. A failure of the target is thrown again,
                // unwrapped, after the exit event.
                try
                {
                    // Invoke returns the count boxed as object, and the cast unboxes it into ret.
                    ret = (Int32)currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new object[]{}, null);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }


            }
            else
            {
                NativeHelperBase.Log(0, "currMethod is definitely null.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 639, "ExecuteNonQuery");
            }
            NativeHelperBase.Log(0, "After target method call of ExecuteNonQuery", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 643, "ExecuteNonQuery");

            try
            {
                long endTime = (DateTime.UtcNow - epochStartTs).Ticks / TimeSpan.TicksPerMillisecond;
                // A command that began at 1,700,000,000,000 ms and finished at 1,700,000,000,040
                // ms is reported with a 40 ms duration.
                long duration = endTime - beginTime;
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteNonQuery.", "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 653, "ExecuteNonQuery");

                int returnCode = 0;
                // The end event goes out only for tracked calls, even when the target failed or
                // was not found.
                if (res != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, functionInfoLong, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, beginTime, null, ref returnCode, 0, 0);
            }
            catch (Exception ex)
            {

                StackTrace st = new StackTrace(ex, true);
                StackFrame stTop = st.GetFrame(0);
                int lineNumber = stTop.GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNumber, "C:\\Users\\priteria\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\SqlCommandCallout.cs", 660, "ExecuteNonQuery");
            }

            // Rethrows the ExecuteNonQuery failure after the end event; otherwise the affected-row
            // count in ret is returned.
            failure?.Throw();
            return ret;
        }


    }
}
