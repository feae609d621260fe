/*
 * Wraps calls on a logger object so each one is bracketed by entry and exit events sent through
 * NativeMethods. Error, Info, Debug, Warn and Fatal share one flow: ask isCallOut whether the
 * function is tracked and, if so, dump the message and send the entry event; invoke the logger's
 * same-named public instance method taking object; then send the exit event with the elapsed
 * milliseconds. CreateLogger skips the dump, returns the real result and rethrows a failure of the
 * real call after the exit event. Only fiValue, isCallOut and t1 carry across a call's three try
 * blocks; the thread-local pointer is fetched again in each block.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    /// <summary>
    /// Callouts that wrap logger methods. Each one reports an entry event, forwards the call to the
    /// real logger method by reflection, then reports an exit event. Failures in the reporting are
    /// logged and swallowed, so the wrapped call always runs.
    /// </summary>
    public static class LoggerCallout
    {
        /// <summary>
        /// The message must be a string or an Exception. Any other type makes the cast below throw,
        /// which skips the entry event, but the real Error call still runs.
        /// </summary>
        public static void Error(object @this, Object message, int opCode, int mdToken, int functionInfo)
        {

            // Read before any try block, so a null @this throws straight to the caller and neither
            // the logger call nor any event happens.
            Type nLog = @this.GetType();
            // Declared outside the try blocks so the exit block sends the same function id as the
            // entry event.
            ulong fiValue = 0;
            // Starts at 0, so if isCallOut throws, the exit block sees 0 and sends no exit event,
            // which matches the entry event that was never sent.
            long isCallOut = 0;
            // Kept outside the try blocks because it is both the base for serviceTime and the
            // start time passed with the exit event.
            long t1 = 0;
            // Epoch base for the millisecond timestamps. Timestamps are computed from UtcNow, so
            // this is treated as UTC even though its Kind is unspecified.
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            // The native lookup, the message dump and the entry event are all caught together, so
            // a failure at any of these steps still lets the logger call below run.
            try
            {
                // functionInfo is sign-extended to ulong, so a negative int becomes a very large
                // value rather than a small one.
                fiValue = (ulong)functionInfo;
                // Any nonzero result counts as a tracked function. The same value decides whether
                // the entry event is sent here and whether the exit event is sent later.
                isCallOut = NativeMethods.isCallOut(fiValue);

                // Fetched before the branch and passed unchanged to both native calls. The exit
                // block fetches it again because this local ends with the try block.
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                // Stays null when the function is not tracked, and it is only read inside the
                // branch.
                string str = null;

                // The message dump, t1 and the entry event only happen when the native side marks
                // this function as a callout. Otherwise t1 stays 0.
                if (isCallOut != 0)
                {
                    // Picks the text to dump: a string is used as is, an Exception gives only its
                    // Message, and anything else goes through Convert.ToString.
                    if (message is String)
                    {
                        str = (String)message;
                    }
                    else
                    {
                        // Convert.ToString turns a null message into an empty string and a value
                        // such as 42 into "42" using the current culture. An Exception contributes
                        // its Message, not its type or stack trace.
                        str = message is Exception ? ((Exception)message).Message : Convert.ToString(message);
                    }

                    // The dump runs before t1 is taken, so its cost is not counted in the service
                    // time.
                    NativeMethods.dumpLogMessage_Bridge(tlsDataPtr, str);
                    // Milliseconds since the epoch. For example, 1 second past the epoch is
                    // 10,000,000 ticks / 10,000 = 1000 ms.
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                    // Passed by ref to the native call; the value it comes back with is not read
                    // afterward.
                    int flags = 0;
                    // Event kind 0 marks entry. The timestamp t1 goes in the same position that
                    // the exit event uses for its service time.
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
                                                            Constant.INVALID_RET_CODE, t1,
                                                            (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                            0, null, null, 0, null, ref flags, 0, 0);
                }
            }
            catch (Exception e)
            {

                // Only this entry-side handler checks the log level. The exit-side handler below
                // always logs.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    // This needs a frame with a line number. Without PDB symbols the line number
                    // is 0.
                    int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    // Written at level 0 whenever the native log level is zero or more.
                    NativeHelperBase.Log(0, "Exception in : " + e.Message + "-----line no=" + lineNo);
                }

            }

            MethodInfo mi = null;
            // The method is looked up again on every call; nothing is cached between calls.
            try
            {
                // This matches only a public instance Error(object). A logger type with only
                // Error(string) leaves mi null, so the message is not logged and no error is
                // reported.
                mi = nLog.GetMethod("Error", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Object) }, null);

                // When no match is found, the message is dropped without any log entry, but the
                // exit event below is still sent.
                if (mi != null)
                {
                    // An exception thrown by the real logger arrives wrapped in
                    // TargetInvocationException, so the logged message is the wrapper's, not the
                    // inner one.
                    mi.Invoke(@this, new object[] { message });
                }
            }
            catch (Exception e)
            {
                // The logger's failure is only logged here and never reaches the caller. This
                // entry has no line number, unlike the other two handlers.
                NativeHelperBase.Log(0, "Exception in Error : " + e.Message);
            }


            // Runs whether or not the logger call succeeded, so a tracked call gets its exit event
            // unless this block itself throws.
            try
            {
                // Taken after the logger call returns, so slow logger output shows up in the
                // service time.
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                // Covers the entry event send, the reflection lookup and the logger call: t1 =
                // 1000 and t2 = 1250 give 250 ms. If the entry block threw after isCallOut was set
                // but before t1 was, t1 is still 0 and serviceTime equals t2 itself.
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                // Event kind 1 marks exit. It is sent only when the entry event was, and it
                // carries t1 as the start time.
                if (isCallOut != 0) NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                        Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, t1, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                // Unlike the entry handler, this logs regardless of the native log level. The
                // dashes differ, six here and five there, which tells the two handlers apart in
                // the log.
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
        }

        /// <summary>
        /// Same flow as Error, but it forwards to the logger's public Info(object).
        /// </summary>
        public static void Info(object @this, Object message, int opCode, int mdToken, int functionInfo)
        {

            Type nLog = @this.GetType();
            ulong fiValue = 0;
            long isCallOut = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            // The entry, invoke and exit steps match Error exactly; only the method name looked up
            // and the catch text differ.
            try
            {
                fiValue = (ulong)functionInfo;
                isCallOut = NativeMethods.isCallOut(fiValue);

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                string str = null;

                if (isCallOut != 0)
                {
                    if (message is String)
                    {
                        str = (String)message;
                    }
                    else
                    {
                        str = message is Exception ? ((Exception)message).Message : Convert.ToString(message);
                    }

                    NativeMethods.dumpLogMessage_Bridge(tlsDataPtr, str);
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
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

            MethodInfo mi = null;
            try
            {
                // Overloads with extra parameters, such as Info(string, object[]), are not
                // candidates, because the type array asks for exactly one object parameter.
                mi = nLog.GetMethod("Info", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Object) }, null);

                if (mi != null)
                {
                    // The original message object is passed through, not the converted str, so the
                    // logger sees the value exactly as the caller gave it.
                    mi.Invoke(@this, new object[] { message });
                }
            }
            catch (Exception e)
            {
                // The text says "Error" even though this handler is for Info.
                NativeHelperBase.Log(0, "Exception in Error : " + e.Message);
            }


            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                // When isCallOut is 0, t1 is 0 and this difference is the full epoch milliseconds,
                // but it is then not sent.
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                // ND_BE_NAME takes the place of the empty string that the entry event sends in the
                // fourth argument.
                if (isCallOut != 0) NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                        Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, t1, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
        }

        /// <summary>
        /// Same flow as Error, but it forwards to the logger's public Debug(object).
        /// </summary>
        public static void Debug(object @this, Object message, int opCode, int mdToken, int functionInfo)
        {

            Type nLog = @this.GetType();
            ulong fiValue = 0;
            long isCallOut = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            // The string local and the pointer are declared in the opposite order to Error and
            // Info, which does not change behavior.
            try
            {
                fiValue = (ulong)functionInfo;
                isCallOut = NativeMethods.isCallOut(fiValue);

                string str = null;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                if (isCallOut != 0)
                {
                    if (message is String)
                    {
                        str = (String)message;
                    }
                    else
                    {
                        // If the message's ToString throws, the entry block stops here with
                        // isCallOut already nonzero. No entry event is sent, but the exit event
                        // still is, with t1 still 0.
                        str = message is Exception ? ((Exception)message).Message : Convert.ToString(message);
                    }

                    NativeMethods.dumpLogMessage_Bridge(tlsDataPtr, str);
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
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

            MethodInfo mi = null;
            try
            {
                // The name is matched exactly and case-sensitively, since no IgnoreCase flag is
                // given.
                mi = nLog.GetMethod("Debug", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Object) }, null);

                if (mi != null)
                {
                    mi.Invoke(@this, new object[] { message });
                }
            }
            catch (Exception e)
            {
                // The log text names Debug, so entries from this handler can be told apart from
                // Error's.
                NativeHelperBase.Log(0, "Exception in Debug : " + e.Message);
            }


            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                if (isCallOut != 0) NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                        Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, t1, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
        }

        /// <summary>
        /// Same flow as Error, but it forwards to the logger's public Warn(object).
        /// </summary>
        public static void Warn(object @this, Object message, int opCode, int mdToken, int functionInfo)
        {

            Type nLog = @this.GetType();
            ulong fiValue = 0;
            long isCallOut = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            try
            {
                fiValue = (ulong)functionInfo;
                isCallOut = NativeMethods.isCallOut(fiValue);

                string str = null;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                if (isCallOut != 0)
                {
                    if (message is String)
                    {
                        str = (String)message;
                    }
                    else
                    {
                        str = message is Exception ? ((Exception)message).Message : Convert.ToString(message);
                    }

                    NativeMethods.dumpLogMessage_Bridge(tlsDataPtr, str);
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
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

            MethodInfo mi = null;
            try
            {
                // Inherited public Warn(object) methods are found too, since DeclaredOnly is not
                // set, but a static Warn(object) is not, because only Instance is in the flags.
                mi = nLog.GetMethod("Warn", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Object) }, null);

                if (mi != null)
                {
                    mi.Invoke(@this, new object[] { message });
                }
            }
            catch (Exception e)
            {
                NativeHelperBase.Log(0, "Exception in Warn : " + e.Message);
            }


            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                if (isCallOut != 0) NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                        Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, t1, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
        }

        /// <summary>
        /// Same flow as Error, but it forwards to the logger's public Fatal(object).
        /// </summary>
        public static void Fatal(object @this, Object message, int opCode, int mdToken, int functionInfo)
        {

            Type nLog = @this.GetType();
            ulong fiValue = 0;
            long isCallOut = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            try
            {
                fiValue = (ulong)functionInfo;
                isCallOut = NativeMethods.isCallOut(fiValue);

                string str = null;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                if (isCallOut != 0)
                {
                    if (message is String)
                    {
                        str = (String)message;
                    }
                    else
                    {

                        // Only the Exception's Message is dumped, but the full exception object
                        // still reaches the logger through the invoke below.
                        str = message is Exception ? ((Exception)message).Message : Convert.ToString(message);
                    }

                    NativeMethods.dumpLogMessage_Bridge(tlsDataPtr, str);
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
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

            MethodInfo mi = null;
            try
            {
                mi = nLog.GetMethod("Fatal", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Object) }, null);

                if (mi != null)
                {
                    mi.Invoke(@this, new object[] { message });
                }
            }
            catch (Exception e)
            {
                // Logged with the name Fatal. Execution continues after a failing Fatal call just
                // as after any other level.
                NativeHelperBase.Log(0, "Exception in Fatal : " + e.Message);
            }


            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                if (isCallOut != 0) NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                        Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, t1, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }
        }

        /// <summary>
        /// Wraps CreateLogger(string) and returns whatever the real method returns. No message is
        /// dumped here.
        /// </summary>
        public static Object CreateLogger(object @this, string categoryName, int opCode, int mdToken, int functionInfo)
        {

            Type nLog = @this.GetType();
            ulong fiValue = 0;
            long isCallOut = 0;
            long t1 = 0;
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            // The entry block differs from the level methods only in sending no message dump;
            // categoryName is never sent to the native side.
            try
            {
                fiValue = (ulong)functionInfo;
                isCallOut = NativeMethods.isCallOut(fiValue);

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                if (isCallOut != 0)
                {
                    t1 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;

                    int flags = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_BEGIN, "",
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

            // If the method is missing, the caller gets null; if it throws, the exception reaches
            // the caller after the exit event.
            Object o = null;
            // Holds a failure of the lookup or the real call so it can be rethrown after the exit
            // event. Capturing keeps the original stack trace.
            ExceptionDispatchInfo failure = null;
            MethodInfo mi = null;
            // Unlike in the level methods, a failure in GetMethod itself is also captured here and
            // rethrown to the caller.
            try
            {
                // The parameter type here is string, not object, so only CreateLogger(string)
                // matches.
                mi = nLog.GetMethod("CreateLogger", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);

                if (mi != null)
                {
                    // DoNotWrapExceptions makes a throw from the real method arrive as itself
                    // rather than as TargetInvocationException, so the caller gets the same
                    // exception it would get without the wrapper.
                    o = mi.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new Object[] { categoryName }, null);
                }
            }
            catch (Exception e)
            {
                // The log text says Error even though this handler is for CreateLogger.
                NativeHelperBase.Log(0, "Exception in Error : " + e.Message);
                failure = ExceptionDispatchInfo.Capture(e);
            }


            try
            {
                long t2 = (DateTime.UtcNow - dt1970).Ticks / TimeSpan.TicksPerMillisecond;
                long serviceTime = t2 - t1;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();
                int flags = 0;
                // Sent before the captured failure is rethrown, so a tracked call that fails still
                // gets its exit event.
                if (isCallOut != 0) NativeMethods.SendToNDC_Bridge(tlsDataPtr, fiValue, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME,
                                                        Constant.INVALID_RET_CODE, serviceTime,
                                                        (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                        0, null, null, t1, null, ref flags, 0, 0);
            }
            catch (Exception e)
            {
                int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + lineNo);
            }

            // Throws only when the lookup or the real call failed. A failure in the exit block
            // above is logged and does not reach the caller.
            failure?.Throw();
            // Null when no public CreateLogger(string) exists; otherwise the real method's return
            // value, passed back unchanged.
            return o;
        }
    }
}
