/*
 * Wraps HttpClient.GetAsync and two HttpClient.SendAsync overloads so that each real call sits
 * between a begin event and an end event sent through NativeMethods.SendToNDC_Bridge. Each public
 * entry method takes the target and its arguments as plain objects, plus the opCode, mdToken and
 * functionInfo integers, and returns the Task of its async Internal partner as an object. Every
 * Internal method follows the same steps. It asks NativeMethods.isCallOut whether to report,
 * records a start time in milliseconds since 1970, awaits the real call, and sends the end event
 * with the elapsed time. Only then does it rethrow any failure of the real call. Failures inside
 * the begin and end blocks are logged and swallowed, so the real call still runs and its result
 * still returns.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

using System.Net.Http;
using ILRewriteProfilerHelper;



namespace Callouts
{
    /// <summary>
    /// Holds no state of its own. Every value a wrapped call needs lives in the locals of that
    /// call, so concurrent wrapped requests share nothing here.
    /// </summary>
    public static class HttpClientCallout
    {
        private const string CalloutName = "HttpClient";

        /// <summary>
        /// Returns the Task&lt;HttpResponseMessage&gt; of GetAsyncInternal boxed as object. Because
        /// GetAsyncInternal is async, this returns once the real GetAsync is pending. Any exception
        /// inside it, including a failed cast, comes back as a faulted task rather than being
        /// thrown here.
        /// </summary>
        public static object GetAsync(Object @this, Object requestUri, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            return GetAsyncInternal(@this, requestUri, opCode, mdToken, functionInfo);
        }

        /// <summary>
        /// Exceptions from the wrapped GetAsync are logged and, after the end event, fault the
        /// returned task with the original exception.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsyncInternal(Object @this, Object requestUri, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Inside wrapper for GetAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 36, "GetAsyncInternal");
            // These casts sit outside every try block. A wrong type throws InvalidCastException,
            // which faults the task before isCallOut is asked and before any begin event. A null
            // @this passes the cast and fails later, inside the guarded real call.
            HttpClient instance = (HttpClient)@this;
            string requestHttp = (string)requestUri;
            long callOut = 0;
            UInt64 finfoPtr = 0;
            Int64 startTime = 0;
            // Epoch reference for the millisecond timestamps. DateTime ticks are 100 ns, so
            // dividing a tick difference by 10000 gives milliseconds: a time 1.5 s after this is
            // 15,000,000 ticks, or 1500 ms.
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After initialization in Wrapper of GetAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 47, "GetAsyncInternal");
            DateTime curTime;
            // The end event reports on the transaction and thread of the begin event, wherever
            // the continuation after the await runs.
            IntPtr tlsData = IntPtr.Zero;
            // Read before the first await, so it is the id of the thread that called the wrapper
            // and matches the id sent with the begin event.
            ulong threadId = (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId;
            try
            {
                // functionInfo arrives as a signed int and is widened to UInt64 in an unchecked
                // conversion, so a negative value is sign-extended: -1 becomes 0xFFFFFFFFFFFFFFFF.
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Callout is " + callOut, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 54, "GetAsyncInternal");
                tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After getting tlsdata in Wrapper of GetAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 56, "GetAsyncInternal");
                // A zero callOut means this call is not reported. No begin event is sent here, and
                // because the same variable guards the end block, no end event is sent either;
                // startTime then stays 0.
                if (callOut != 0)
                {
                    curTime = DateTime.UtcNow;
                    // startTime is an absolute count of milliseconds since the epoch. The end
                    // block subtracts it from the time then to get the elapsed duration.
                    startTime = (curTime.Ticks - baseTime.Ticks) / 10000;
                    int dummy = 0;
                    // Begin event with an empty name, INVALID_RET_CODE as the return code, the
                    // start time and the current thread id. That id still equals threadId because
                    // nothing has been awaited yet. The ref argument needs a variable, and its
                    // value afterwards is not read.
                    NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN, "", Constant.INVALID_RET_CODE, startTime, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref dummy, 0, 0);
                    NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After calling SendToNDC_Bridge in wrapper of GetAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 67, "GetAsyncInternal");
                }
            }
            catch (Exception exception)
            {
                // A failure while asking isCallOut, fetching TLS data or sending the begin event
                // is swallowed, so the real request still runs. Details are logged only when the
                // native log level is at least DEBUG_MSG_ERROR.
                if (NativeMethods.getLogLevel() >= (int)DebugMsgLevel.DEBUG_MSG_ERROR)
                {
                    // GetFileLineNumber gives the source line of the top frame of the thrown
                    // exception, or 0 when no symbol information is available.
                    int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "-----line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 78, "GetAsyncInternal");
                }
            }

            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Before target method call of GetAsync", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 84, "GetAsyncInternal");
            HttpResponseMessage response = null;
            // Holds a captured failure of the real call so it can be rethrown after the end event
            // with its original stack trace.
            ExceptionDispatchInfo failure = null;
            try
            {
                // ConfigureAwait(false) lets the code after the await resume on any thread, so the
                // end event uses the thread id and TLS data kept from the begin event.
                response = await instance.GetAsync(requestHttp).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in target method for GetAsync: " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 94, "GetAsyncInternal");
                
                // Only one level of inner exception is logged; deeper causes stay inside the
                // captured exception.
                if(exception.InnerException !=null)
                {
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "InnerException in target method for GetAsync: " + exception.InnerException.Message, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 97, "GetAsyncInternal");
                }
                // Capturing here instead of rethrowing lets control fall through to the end event,
                // so a failed request is still timed and reported.
                failure = ExceptionDispatchInfo.Capture(exception);

            }
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After target method call of GetAsync", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 102, "GetAsyncInternal");
            try
            {
                curTime = DateTime.UtcNow;
                // Elapsed milliseconds since startTime: a begin at 1,000,000 ms and an end at
                // 1,000,250 ms give 250. This is computed even when callOut is 0, but it is then
                // not sent.
                long endTime = ((curTime.Ticks - baseTime.Ticks) / 10000) - startTime;
                if (callOut != 0)
                {
                    // The end event passes CALLOUT_END both as the header type and as the later
                    // mode argument, where the begin event passes 0.
                    int callOutEndMode = (int)cbHdrType.CALLOUT_END;
                    int dummy = 0;
                    // Uses the threadId and tlsData saved before the await rather than reading
                    // them again. It sends the name httpClient and sends endTime as a duration,
                    // not a timestamp.
                    NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_END, "httpClient", Constant.INVALID_RET_CODE, endTime, threadId, callOutEndMode, null, null, 0, null, ref dummy, 0, 0);
                }
            }
            catch (Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 125, "GetAsyncInternal");
            }
            // Throw rethrows the captured exception with its original stack, which faults the
            // returned task. The return below is reached only when the real call succeeded.
            failure?.Throw();
            return response;
        }

        /// <summary>
        /// Entry point for the seven-argument form. It boxes the Task from the matching
        /// SendAsyncInternal as object, so exceptions reach the caller through that task.
        /// </summary>
        public static Object SendAsync(Object @this,Object request, Int32 completionOption, Object cancellationToken, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Inside wrapper for SendAsyncWithParam.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 145, "SendAsync");
            return SendAsyncInternal(@this, request,completionOption,cancellationToken, opCode, mdToken, functionInfo);
        }

        /// <summary>
        /// This follows the same begin, call and end pattern as GetAsyncInternal. Failures of the
        /// real call fault the returned task after the end event.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsyncInternal(Object @this, Object request, Int32 completionOption, Object cancellationToken, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Inside wrapper for SendAsyncInternal.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 150, "SendAsyncInternal");
            HttpClient instance = (HttpClient)@this;
            // A wrong object type for @this or request throws InvalidCastException here, outside
            // any try. That faults the task before isCallOut is asked and before any begin event.
            HttpRequestMessage instanceRequest = (HttpRequestMessage)request;
            long callOut = 0;
            UInt64 finfoPtr = 0;
            Int64 startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime curTime;
            // The end event reports on the transaction and thread of the begin event, wherever
            // the continuation after the await runs.
            IntPtr tlsData = IntPtr.Zero;
            ulong threadId = (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId;
            try
            {
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Callout is " + callOut, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 166, "SendAsyncInternal");
                tlsData = HelperThreadLocal.getTlsData();
                if (callOut != 0)
                {
                    curTime = DateTime.UtcNow;
                    startTime = (curTime.Ticks - baseTime.Ticks) / 10000;
                    int dummy = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN, "", Constant.INVALID_RET_CODE, startTime, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref dummy, 0, 0);
                }
            }
            catch (Exception exception)
            {
                // As in GetAsyncInternal, a failure in the begin block is logged only at
                // DEBUG_MSG_ERROR or above and never stops the real SendAsync.
                if (NativeMethods.getLogLevel() >= (int)DebugMsgLevel.DEBUG_MSG_ERROR)
                {
                    int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "-----line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 189, "SendAsyncInternal");
                }

            }
            HttpResponseMessage response = null;
            // Set only when the real call throws. A faulted or cancelled task from SendAsync ends
            // up here too, because the await rethrows its exception.
            ExceptionDispatchInfo failure = null;
            try
            {
                // The unboxing cast throws InvalidCastException if the object is not a boxed
                // CancellationToken. This throw happens inside the try, so it too faults the task
                // after the end event.
                response = await instance.SendAsync(instanceRequest, (HttpCompletionOption)completionOption, (CancellationToken) cancellationToken).ConfigureAwait(false);
                
            }
            catch (Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in target method for SendAsync: " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 204, "SendAsyncInternal");
                failure = ExceptionDispatchInfo.Capture(exception);

            }
            try
            {
                curTime = DateTime.UtcNow;
                // Same elapsed-millisecond arithmetic as in GetAsyncInternal, so endTime goes out
                // as a duration since the begin event.
                long endTime = ((curTime.Ticks - baseTime.Ticks) / 10000) - startTime;
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After getting tlsdata in Wrapper of SendAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 215, "SendAsyncInternal");
                if (callOut != 0)
                {
                    int callOutEndMode = (int)cbHdrType.CALLOUT_END;
                    int dummy = 0;
                    // threadId is the id read before the await. It can differ from the id of the
                    // thread this continuation runs on, because ConfigureAwait(false) lets it
                    // resume on any thread.
                    NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_END, "httpClient", Constant.INVALID_RET_CODE, endTime, threadId, callOutEndMode, null, null, 0, null, ref dummy, 0, 0);
                }
            }
            catch (Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 228, "SendAsyncInternal");
            }
            // The end event has already been attempted by this point, whether or not the real call
            // failed.
            failure?.Throw();
            return response;
        }

        /// <summary>
        /// Entry point for SendAsync without a completion option or cancellation token. The
        /// five-argument call resolves to the five-parameter SendAsyncInternal.
        /// </summary>
        public static Object SendAsync(Object @this,Object request,  Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            return SendAsyncInternal(@this, request, opCode, mdToken, functionInfo);
        }
        

        /// <summary>
        /// Wraps the one-argument HttpClient.SendAsync with the same begin, call, end and rethrow
        /// steps as the other two Internal methods; only the real call differs.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsyncInternal(Object @this, Object request, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Inside wrapper for SendAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 249, "SendAsyncInternal");
            HttpClient instance = (HttpClient)@this;
            HttpRequestMessage instanceRequest = (HttpRequestMessage)request;
            long callOut = 0;
            UInt64 finfoPtr = 0;
            Int64 startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After initialization in Wrapper of SendAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 260, "SendAsyncInternal");
            DateTime curTime;
            // The end event reports on the transaction and thread of the begin event, wherever
            // the continuation after the await runs.
            IntPtr tlsData = IntPtr.Zero;
            ulong threadId = (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId;
            try
            {
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Callout is " + callOut, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 267, "SendAsyncInternal");
                tlsData = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After getting tlsdata in Wrapper of SendAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 272, "SendAsyncInternal");
                if (callOut != 0)
                {
                    curTime = DateTime.UtcNow;
                    startTime = (curTime.Ticks - baseTime.Ticks) / 10000;
                    int dummy = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN, "", Constant.INVALID_RET_CODE, startTime, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref dummy, 0, 0);
                    NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After calling SendToNDC_Bridge in wrapper of SendAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 283, "SendAsyncInternal");
                }
            }
            catch (Exception exception)
            {
                if (NativeMethods.getLogLevel() >= (int)DebugMsgLevel.DEBUG_MSG_ERROR)
                {
                    int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "-----line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 294, "SendAsyncInternal");
                }

            }
            HttpResponseMessage response = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // Passes only the request, so HttpClient applies its own default completion option
                // and no cancellation token.
                response = await instance.SendAsync(instanceRequest).ConfigureAwait(false);
                
            }
            catch (Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in target method for SendAsync: " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 309, "SendAsyncInternal");
                failure = ExceptionDispatchInfo.Capture(exception);

            }
            try
            {
                curTime = DateTime.UtcNow;
                long endTime = ((curTime.Ticks - baseTime.Ticks) / 10000) - startTime;
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "After getting tlsdata in Wrapper of SendAsync.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 320, "SendAsyncInternal");
                if (callOut != 0)
                {
                    int callOutEndMode = (int)cbHdrType.CALLOUT_END;
                    int dummy = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_END, "httpClient", Constant.INVALID_RET_CODE, endTime, threadId, callOutEndMode, null, null, 0, null, ref dummy, 0, 0);
                }
            }
            catch (Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpClientCallout.cs", 334, "SendAsyncInternal");
            }
            // Reached after the end block whatever the outcome, so the end event is attempted
            // before the task faults.
            failure?.Throw();
            return response;
        }


    }
}
