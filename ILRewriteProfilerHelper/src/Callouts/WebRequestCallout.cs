/*
 * Wraps three WebRequest operations, the synchronous GetResponse and GetRequestStream and the
 * task-based GetResponseAsync, so that each real call sits between begin and end events sent
 * through NativeMethods.SendToNDC_Bridge. Before the call a wrapper may add a header whose value
 * comes from native getCallOutInfoHeader for the request's backend name. The end event carries
 * that backend name, the elapsed milliseconds, and a flag that a CallOutDone header keeps at 1 for
 * only the first end event on a request. Event and header errors are only logged, while an error
 * from the real call is thrown again after the end event.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Net.Http;

namespace Callouts
{
    public static class WebRequestCallout
    {
        private const string CalloutName = "WebRequest";

        // f u n c t i o n    I n f o             P t r :    U n i q u e    F u n c t i o n    I D    f o r   P r o f i l e r

        public static Object GetResponse(object webRequest, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(2, "Inside wrapper for GetResponse.");
            // The cast accepts any WebRequest, but the getBackendName calls below cast again to
            // HttpWebRequest. For another request type that cast throws inside the try, which
            // skips the header and the begin event while the real call still runs.
            WebRequest webRequestObj = (WebRequest)webRequest;

            ulong finfoPtr = 0;
            long startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                finfoPtr = (ulong)functionInfo;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();

                // backendVal is computed from the request and the value of get_configBackendName.
                // It keys the native header lookup here and is sent again with the end event.
                int configBackendVal = NativeHelperBase.get_configBackendName();
                String backendVal = NativeHelperBase.getBackendName((HttpWebRequest)webRequestObj, configBackendVal);

                // The header named here is added only when it is absent or empty, so a value
                // already set by the caller or by another wrapper on this request is kept.
                if (String.IsNullOrEmpty(webRequestObj.Headers.Get("QualatraNDFPInstance")))
                {
                    // A zero pointer or an empty string from native code leaves the request
                    // without the header. The string is read as ANSI up to its first null byte.
                    IntPtr data = NativeMethods.getCallOutInfoHeader(tlsDataPtr, backendVal);
                    if (data != IntPtr.Zero)
                    {
                        string res = Marshal.PtrToStringAnsi(data);
                        if (!String.IsNullOrEmpty(res))
                        {
                            webRequestObj.Headers.Add("QualatraNDFPInstance", res);
                        }
                    }
                }

                // Milliseconds since the Unix epoch, with 10,000 ticks of 100 ns making 1 ms. The
                // time is taken after the header work, so that work is not part of the measured
                // duration.
                startTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                int retVal = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN,
                                               "",
                                               Constant.INVALID_RET_CODE, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retVal, retVal, 0);

            }
            catch (Exception ex)
            {
                // Begin-step errors are logged only when getLogLevel returns 0 or more, while
                // end-step errors below are always logged.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNum);
                }
            }

            Object retObject = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // An exception from the real call is logged and thrown again after the end event.
                retObject = webRequestObj.GetResponse();
            }
            catch (Exception ex)
            {
                // The exception is captured rather than thrown here so the end event below still
                // goes out; failure?.Throw later restores it with its original stack trace.
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in target method for getResponse: " + ex.Message + "------line no=" + lineNum);
                failure = ExceptionDispatchInfo.Capture(ex);
            }

            try
            {
                long endTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                // If the begin step threw before startTime was set, startTime is 0 and duration
                // equals endTime, the whole epoch time.
                long duration = endTime - startTime;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();

                int configBackendVal = NativeHelperBase.get_configBackendName();
                // This is computed again rather than reused, because the begin step's value was
                // local to its own try block.
                String backendVal = NativeHelperBase.getBackendName((HttpWebRequest)webRequestObj, configBackendVal);

                int isCallOutDone = 0;
                // CallOutDone marks a request whose end event has already been reported. For a
                // POST, GetRequestStream ends first, finds no header, sends 1 and adds the header;
                // GetResponse then finds the header and sends 0.
                if (String.IsNullOrEmpty(webRequestObj.Headers.Get("CallOutDone")))
                {
                    isCallOutDone = 1;
                    webRequestObj.Headers.Add("CallOutDone", "1");
                }

                int retVal = 0;
                // The end event sends the backend name and the done flag, and 0 in the later
                // start-time slot.
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_END,
                                               backendVal,
                                               Constant.INVALID_RET_CODE, duration,
                                               (ulong)Thread.CurrentThread.ManagedThreadId, isCallOutDone, null, null, 0, null, ref retVal, retVal, 0);
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNum);
            }
            failure?.Throw();
            return retObject;
        } // GetResponse

        // f u n c t i o n    I n f o             P t r :    U n i q u e    F u n c t i o n    I D    f o r   P r o f i l e r
        public static Object GetRequestStream(object WebRequest, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(2, "Inside wrapper for GetRequestStream of webrequestclass");
            WebRequest webRequestObj = (WebRequest)WebRequest;

            ulong finfoPtr = 0;
            long startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            try
            {
                finfoPtr = (ulong)functionInfo;

                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();

                int configBackendVal = NativeHelperBase.get_configBackendName();
                String backendVal = NativeHelperBase.getBackendName((HttpWebRequest)webRequestObj, configBackendVal);

                if (String.IsNullOrEmpty(webRequestObj.Headers.Get("QualatraNDFPInstance")))
                {
                    IntPtr data = NativeMethods.getCallOutInfoHeader(tlsDataPtr, backendVal);
                    if (data != IntPtr.Zero)
                    {
                        string res = Marshal.PtrToStringAnsi(data);
                        if (!String.IsNullOrEmpty(res))
                        {
                            // Remove clears a header that is present with an empty value, because
                            // Add on an existing name appends to it rather than replacing it. The
                            // request ends with a single header holding res.
                            webRequestObj.Headers.Remove("QualatraNDFPInstance");
                            webRequestObj.Headers.Add("QualatraNDFPInstance", res);
                        }
                    }
                }

                startTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                int retVal = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN,
                                               "",
                                               Constant.INVALID_RET_CODE, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retVal, retVal, 0);
            }
            catch (Exception ex)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNum);
                }
            }

            Object retObject = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                retObject = webRequestObj.GetRequestStream();
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in target method for GetRequestStream: " + ex.Message + "------line no=" + lineNum);
                failure = ExceptionDispatchInfo.Capture(ex);
            }

            try
            {
                long endTime = ((DateTime.UtcNow - baseTime).Ticks / 10000);
                // Same duration rule as GetResponse: a failed begin step leaves startTime at 0, so
                // duration becomes the whole epoch time.
                long duration = endTime - startTime;
                IntPtr tlsDataPtr = HelperThreadLocal.getTlsData();

                int configBackendVal = NativeHelperBase.get_configBackendName();
                String backendVal = NativeHelperBase.getBackendName((HttpWebRequest)webRequestObj, configBackendVal);

                // As in GetResponse, the end event carries the backend name and reports the
                // first completion with isCallOutDone 1.
                int isCallOutDone = 0;
                if (String.IsNullOrEmpty(webRequestObj.Headers.Get("CallOutDone")))
                {
                    isCallOutDone = 1;
                    webRequestObj.Headers.Add("CallOutDone", "1");
                    NativeHelperBase.Log(0, "isCallOutDone set for wrapper of GetRequestStream");
                }

                int retVal = 0;
                NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_END,
                                               backendVal,
                                               Constant.INVALID_RET_CODE, duration,
                                               (ulong)Thread.CurrentThread.ManagedThreadId, isCallOutDone, null, null, 0, null, ref retVal, retVal, 0);
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNum);
            }
            failure?.Throw();
            return retObject;
        } // GetRequestStream


        /// <summary>
        /// Returns the Task from GetResponseAsyncInternal without awaiting it. Code up to the first
        /// await that does not complete at once, including the begin event, runs on the caller's
        /// thread before this returns. Later errors, including a call failure thrown again, fault
        /// the task instead of throwing here.
        /// </summary>
        public static object GetResponseAsync(object webRequest, int opCode, int mdToken, int functionInfo)
        {
            return  GetResponseAsyncInternal(webRequest, opCode, mdToken, functionInfo);
        }

        /// <summary>
        /// isCallOutAsync controls both events. When native isCallOut returns 0, or when the begin
        /// step throws before it is set, the request gets no header, no begin event and no end
        /// event, and only the real call runs.
        /// </summary>
        public static async Task<WebResponse> GetResponseAsyncInternal(object webRequest, int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log(0, "Inside wrapper for GetResponseAsync.");
            WebRequest webRequestObj = (WebRequest)webRequest;

            long isCallOutAsync = 0;
            ulong finfoPtr = 0;
            long startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            // The end event reports on the transaction and thread of the start event.
            IntPtr tlsDataPtr = IntPtr.Zero;
            // Records the caller's thread id here, because Thread.CurrentThread after the await
            // may name a different thread.
            ulong threadId = (ulong)Thread.CurrentThread.ManagedThreadId;
            try
            {
                finfoPtr = (ulong)functionInfo;
                isCallOutAsync = NativeMethods.isCallOut(finfoPtr);
                NativeHelperBase.Log(0, "Callout is " + isCallOutAsync);

                // Assigned to the outer variable so that the end event can reuse it after the
                // await. If getTlsData throws, it stays IntPtr.Zero.
                tlsDataPtr = HelperThreadLocal.getTlsData();
                NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of GetResponseAsync.");

                if (isCallOutAsync != 0)
                {
                    int configBackendVal = NativeHelperBase.get_configBackendName();
                    String backendVal = NativeHelperBase.getBackendName((HttpWebRequest)webRequestObj, configBackendVal);

                    if (String.IsNullOrEmpty(webRequestObj.Headers.Get("QualatraNDFPInstance")))
                    {
                        IntPtr data = NativeMethods.getCallOutInfoHeader(tlsDataPtr, backendVal);
                        if (data != IntPtr.Zero)
                        {
                            string res = Marshal.PtrToStringAnsi(data);
                            if (!String.IsNullOrEmpty(res))
                            {
                                webRequestObj.Headers.Add("QualatraNDFPInstance", res);
                            }
                        }
                    }

                    DateTime h = DateTime.UtcNow;
                    startTime = ((h - baseTime).Ticks / 10000);
                    int retVal = 0;
                    // This begin event reports the current thread, which at this point is the
                    // thread already recorded in threadId.
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN,
                                                   "",
                                                   Constant.INVALID_RET_CODE, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retVal, retVal, 0);
                    NativeHelperBase.Log(0, "After calling SendToNDC_Bridge in wrapper of GetResponseAsync.");
                }
            }
            catch (Exception ex)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + lineNum);
                }
            }
            NativeHelperBase.Log(0, "Before target method call of GetResponseAsync");
            // Calling actual method

            WebResponse retObject = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // ConfigureAwait(false) lets the rest of the method run on a pool thread, so the
                // end event below uses the TLS data and thread id kept from the start.
                retObject = await webRequestObj.GetResponseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in target method for GetResponseAsync: " + ex.Message + "------line no=" + lineNum);
                // Captured so that the end event still runs; the later Throw makes the returned
                // task fault with this exception.
                failure = ExceptionDispatchInfo.Capture(ex);
            }


            NativeHelperBase.Log(0, "After target method call of GetResponseAsync");
            try
            {
                DateTime h = DateTime.UtcNow;
                long endTime = ((h - baseTime).Ticks / 10000);
                long duration = endTime - startTime;


                // Checked again so that an end event goes out only when the begin path was
                // entered. If begin threw after isCallOut returned nonzero, this still runs with
                // startTime 0.
                if (isCallOutAsync != 0)
                {
                    int configBackendVal = NativeHelperBase.get_configBackendName();
                    String backendVal = NativeHelperBase.getBackendName((HttpWebRequest)webRequestObj, configBackendVal);
                    NativeHelperBase.Log(0, "After getting backendName in Wrapper of GetResponseAsync.");

                    int isCallOutDone = 0;
                    if (String.IsNullOrEmpty(webRequestObj.Headers.Get("CallOutDone")))
                    {
                        isCallOutDone = 1;
                        webRequestObj.Headers.Add("CallOutDone", "1");
                        NativeHelperBase.Log(0, "isCallOutDone set for wrapper of GetResponseAsync");
                    }

                    NativeHelperBase.Log(0, "Before calling SendToNDC_Bridge in wrapper of GetResponseAsync");
                    int retVal = 0;
                    NativeMethods.SendToNDC_Bridge(tlsDataPtr, finfoPtr, (int)cbHdrType.CALLOUT_END,
                                                   backendVal,
                                                   Constant.INVALID_RET_CODE, duration,
                                                   threadId, isCallOutDone, null, null, 0, null, ref retVal, retVal, 0);

                    NativeHelperBase.Log(0, "After calling SendToNDC_Bridge in wrapper of GetResponseAsync");
                }
            }
            catch (Exception ex)
            {
                int lineNum = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + lineNum);
            }
            // Inside an async method this throw faults the returned task and keeps the original
            // stack trace.
            failure?.Throw();
            return retObject;
        }


    }
}
