/*
 * Handles the entry hook for an instrumented method. It first resolves the method's name and
 * call-out category from the native layer, caching both by id. Then it picks a branch by category
 * and by the end of the method name, reads request, query, cache or log details from up to five
 * boxed arguments, and reports an event through NativeMethodsWrapper.SendToNDC_BridgeCore.
 * Per-thread context travels as the tlsData handle from HelperThreadLocal; most branches stop when
 * it is IntPtr.Zero. The thread-pool and WCF hooks carry that handle between threads through
 * async_op_hashmap under lockObject, keyed by the callback's hash code. Each send stores the
 * native reply in strspan, and failures inside the main body are logged rather than rethrown.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.Linq;

using ILRewriteProfilerHelper.Transport;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {

        /// <summary>
        /// Receives the instrumented method's ids, the entry time as the int aLocalVar, and up to
        /// five of its arguments boxed as object. Which argument holds what depends on the matched
        /// branch: for example, args0 is read as an HttpWebRequest, and args1 as an
        /// HttpRequestMessage or as an object with an HttpContext property. It returns nothing. Its
        /// effects are native sends, thread-local updates, header writes on outgoing requests, and
        /// the strspan field.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public static void MgdEnteredFunction32(uint methodId, int functionInfo, int aLocalVar, object args0, object args1, object args2, object args3, object args4)
        {
            // Sets baseTime to the Unix epoch the first time it is found still at
            // DateTime.MinValue, so later entries skip the assignment; nothing else in this method
            // reads it.
            if (HelperThreadLocal.baseTime == DateTime.MinValue) { HelperThreadLocal.baseTime = new DateTime(1970, 1, 1, 0, 0, 0); }
            String methodName = null;
            // Every cache lookup and native call below is keyed on this value. The cast from int
            // is unchecked, so a negative functionInfo such as -1 becomes 4294967295 instead of
            // throwing.
            UInt32 uMethodId = (UInt32)(functionInfo);
            IntPtr methodNamePtr = IntPtr.Zero;
            // Name cache: the first entry for an id asks the native layer for the name and stores
            // the decoded string. Later entries for the same id skip both the native call and the
            // marshaling. This lookup sits outside the try below, so its failures are not handled
            // by the catch at the end.
            if (methodNameMap32.ContainsKey(uMethodId))
            {
                methodName = (String)methodNameMap32[uMethodId];
            }
            else
            {
                methodNamePtr = NativeMethodsWrapper.getName(uMethodId);
                // PtrToStringAnsi copies the native ANSI text into a managed string and gives null
                // for a null pointer; that null is then cached for the id like any other name.
                methodName = Marshal.PtrToStringAnsi(methodNamePtr);
                methodNameMap32[uMethodId] = methodName;
            }
            // startTime is declared before the try so it is in scope for the whole body. The entry
            // time arrives as an int and is widened to long, and the same value fills both time
            // arguments of most sends below.
            long startTime = 0;
            try
            {
                startTime = aLocalVar;
                // tlsData is this thread's current context handle, and IntPtr.Zero means the
                // thread has none. Several branches replace it before sending: the ASP.NET Core
                // start builds one from the request, the work-item and WCF hooks take one from
                // async_op_hashmap, and PH_METHOD reads one back from the native layer.
                IntPtr tlsData = HelperThreadLocal.getTlsData();

                int callOut = 0;
                // Category cache, built the same way as the name cache: the native classification
                // runs once per id and its int result is stored and reused.
                if (calloutMap32.ContainsKey(uMethodId))
                {
                    callOut = (int)calloutMap32[uMethodId];
                }
                else
                {
                    callOut = NativeMethodsWrapper.isCallOut(uMethodId);
                    calloutMap32[uMethodId] = callOut;
                }

                // A category of CALLOUT_INTERFACE_NONE skips the switch entirely and goes to the
                // plain path in the else branch at the end of the try.
                if (callOut != (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_NONE)
                {
                    // Inside this switch, a break written in a nested if leaves the whole switch.
                    // Nothing follows the switch inside the try, so an early break ends the call
                    // without sending an event.
                    switch (callOut)
                    {
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_HTTP:
                            {
                                // urlPath stays UnknownUrl unless the ASP.NET Core branch reads a
                                // real path. The System.Web branch below therefore sends
                                // UnknownUrl as its path.
                                string urlPath = "UnknownUrl";
                                string instHeader = null;
                                // Request start on ASP.NET Core. HttpContext is read by reflection
                                // from args1, then the request path and the incoming instance
                                // header are passed to the context-aware
                                // HelperThreadLocal.getTlsData, which returns the handle for this
                                // request. With a handle, the start event is sent and the helper
                                // depth is raised under this method's name.
                                if (methodName.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync"))
                                {//startFp
                                    // The category is printed in hexadecimal, so a callOut of 26
                                    // appears as 1A.
                                    Log(0, "For method: [" + methodName + "] callOut: [" + callOut.ToString("X") + "] tlsData: [" + tlsData.ToString("X") + "]");
                                    Type type = args1.GetType();
                                    if (type == null) { Log(1, "The type object is null"); break; }
                                    // If args1's type has no HttpContext property, GetProperty
                                    // gives null and the chained GetValue throws into the outer
                                    // catch. A property that exists but holds null is caught by
                                    // the check on the next line.
                                    HttpContext context = ((HttpContext)type.GetProperty("HttpContext").GetValue(args1));
                                    if (context is null) { Log(1, "HttpContext is passed null for ProcessRequestNotificationPrivate"); break; }
                                    var path = context.Request.Path;
                                    urlPath = path.ToString();
                                    // This reads, from the incoming request, the same instance
                                    // header that the outgoing-call branches further down add to
                                    // the requests they send.
                                    instHeader = (string)context.Request.Headers["QualatraNDFPInstance"];
                                    tlsData = HelperThreadLocal.getTlsData(context, instHeader, urlPath, args1);
                                    // A zero handle from the context-aware overload ends the case:
                                    // no start event is sent and the depth is left unchanged.
                                    if (tlsData == IntPtr.Zero) break;
                                    // The start event carries the URL path as its string, -1 in
                                    // the slot where the end paths put a status code, and the
                                    // managed thread id as an unsigned 64-bit value.
                                    IntPtr responsePtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, urlPath, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    // strspan receives the native reply string, and every later
                                    // send overwrites it.
                                    strspan = Marshal.PtrToStringAnsi(responsePtr);
                                    HelperThreadLocal.incrementHelperDepth(methodName);
                                }
                                else if (methodName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
                                {
                                    // The System.Web start uses whatever tlsData the thread
                                    // already holds and sends UnknownUrl as the path, then raises
                                    // the depth the same way the ASP.NET Core branch does.
                                    IntPtr responsePtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, urlPath, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(responsePtr);
                                    HelperThreadLocal.incrementHelperDepth(methodName);
                                }
                                else if (methodName.EndsWith("Logger.logfile"))
                                {
                                    // For Logger.logfile, the native data-transfer switch is
                                    // enabled only when the thread has context. No event is sent
                                    // for this method whatever the native call returns.
                                    if (tlsData == IntPtr.Zero) { break; }
                                    int retvalue = NativeMethodsWrapper.SetenableNDNFDataTransferForPH();
                                    if (retvalue == 0) { break; } // don't go forward (for other processes on the same machine)
                                }
                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_ASYNC_OPS:
                            {
                                // Enqueue side of a thread-pool hand-off. The callback object in
                                // args0 is recorded together with the enqueuing thread's tlsData,
                                // so that ExecuteWorkItem on a pool thread can pick the handle up
                                // later. Nothing is sent here.
                                if (methodName.EndsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper"))
                                {
                                    if (tlsData == IntPtr.Zero) { break; }
                                    object callbackobj = args0;
                                    if (callbackobj == null)
                                    {
                                        Log(1, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null");
                                        break;
                                    }

                                    // The hash code, widened to long, is the key that
                                    // ExecuteWorkItem recomputes from the same callback object to
                                    // find this entry.
                                    long hashcode = callbackobj.GetHashCode();
                                    // lockObject guards async_op_hashmap against concurrent
                                    // enqueue and execute hooks on different threads. The
                                    // remove-then-add keeps one entry per key, always holding the
                                    // latest handle.
                                    lock (lockObject)
                                    {
                                        if (!async_op_hashmap.ContainsKey(hashcode)) async_op_hashmap.Add(hashcode, tlsData);
                                        else
                                        {
                                            async_op_hashmap.Remove(hashcode);
                                            async_op_hashmap.Add(hashcode, tlsData);
                                        }
                                    }

                                }
                                else if (methodName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
                                {
                                    // Execute side: on the pool thread, the work item's callback
                                    // object arrives as args0, so its hash code matches the key
                                    // stored at enqueue time.
                                    object callbackobj = args0;
                                    if (callbackobj == null)
                                    {
                                        Log(1, "AsyncOP ExecuteWorkItem- 0th argument passed null");
                                        break;
                                    }

                                    long hashcode = callbackobj.GetHashCode();

                                    lock (lockObject)
                                    {
                                        // TryGetValue sets tlsData to IntPtr.Zero when no entry
                                        // exists, replacing whatever handle the pool thread had.
                                        // The entry is removed within the same lock, so each
                                        // stored handle is used at most once.
                                        async_op_hashmap.TryGetValue(hashcode, out tlsData);
                                        bool removeStatus = async_op_hashmap.Remove(hashcode);
                                    }
                                    if (tlsData == IntPtr.Zero) { break; }

                                    // Raises the depth and then installs the carried handle as
                                    // this thread's context; no event is sent for the work item
                                    // itself.
                                    HelperThreadLocal.incrementHelperDepth(methodName);
                                    HelperThreadLocal.setTlsData(tlsData);
                                }
                                else if (methodName.EndsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow"))
                                {
                                    // Same recording as QueueUserWorkItemHelper, but here the
                                    // callback object is the second argument, args1, and a null
                                    // callback is logged with the method name.
                                    if (tlsData == IntPtr.Zero) { break; }
                                    object callbackobj = args1;
                                    if (callbackobj == null)
                                    {
                                        Log(1, "AsyncOP [" + methodName + "] 1st argument passed null");
                                        break;
                                    }

                                    long hashcode = callbackobj.GetHashCode();
                                    lock (lockObject)
                                    {
                                        if (!async_op_hashmap.ContainsKey(hashcode)) async_op_hashmap.Add(hashcode, tlsData);
                                        else
                                        {
                                            async_op_hashmap.Remove(hashcode);
                                            async_op_hashmap.Add(hashcode, tlsData);
                                        }
                                    }

                                }
                                else if (methodName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest")) // for WCF service executed via IIS managed by svchost.exe
                                {
                                    // Takes and removes a handle stored under args0's hash code by
                                    // one of the enqueue hooks. When there is none, it asks
                                    // getTlsData_from_Bridge_Context_Items for one. Only with a
                                    // handle does it install it on the thread, raise the depth and
                                    // send an event with an empty string.
                                    object callbackobj = args0;
                                    if (callbackobj == null)
                                    {
                                        Log(1, "AsyncOP [" + methodName + "] 0th argument passed null for thread id: [" + Thread.CurrentThread.ManagedThreadId + "]");
                                        break;
                                    }
                                    long hashcode = callbackobj.GetHashCode();
                                    lock (lockObject)
                                    {
                                        async_op_hashmap.TryGetValue(hashcode, out tlsData);
                                        bool removeStatus = async_op_hashmap.Remove(hashcode);
                                    }

                                    if (tlsData == IntPtr.Zero)
                                    { // try to get tlsdata from Context
                                        tlsData = getTlsData_from_Bridge_Context_Items(methodName);
                                        if (tlsData == IntPtr.Zero) { break; }
                                    }
                                    // Here the handle is installed before the depth is raised, the
                                    // reverse of the order used in ExecuteWorkItem.
                                    HelperThreadLocal.setTlsData(tlsData);
                                    HelperThreadLocal.incrementHelperDepth(methodName);
                                    // dump FP to NDData
                                    IntPtr responsePtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(responsePtr);
                                }
                                else if (methodName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
                                {
                                    // Outgoing HttpWebRequest before its body stream is obtained.
                                    // The backend name comes from the request and the configured
                                    // naming mode in get_configBackendName, and the native layer
                                    // supplies the instance header value for that backend.
                                    if (tlsData == IntPtr.Zero) { break; }
                                    HttpWebRequest req = (HttpWebRequest)args0;
                                    if (req == null)
                                    {
                                        break;
                                    }
                                    int configCallOutBENameType = get_configBackendName();
                                    String backendName = getBackendName(req, configCallOutBENameType);

                                    // An empty header value counts as absent here, so a value is
                                    // requested from the native layer whenever the header is
                                    // missing or empty.
                                    if (string.IsNullOrEmpty(req.Headers.Get("QualatraNDFPInstance"))) //if header is not already set and method used for adding header is called
                                    {
                                        long headvalptr = 0;
                                        IntPtr getHeaderValue = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref headvalptr);
                                        // A null pointer or an empty string from
                                        // getCallOutInfoHeader leaves the request unchanged; the
                                        // call-out event below is sent either way.
                                        if (getHeaderValue != IntPtr.Zero)
                                        {
                                            string returnValueHeader = Marshal.PtrToStringAnsi(getHeaderValue);
                                            // writing request header "QualatraNDFPInstance"
                                            if (!string.IsNullOrEmpty(returnValueHeader))
                                            {
                                                // The header may already be present with an empty
                                                // value. Removing it first makes the following Add
                                                // set a single value instead of appending to the
                                                // existing entry.
                                                req.Headers.Remove("QualatraNDFPInstance");
                                                req.Headers.Add("QualatraNDFPInstance", returnValueHeader);
                                            }
                                        }

                                    }
                                    // Sending CallOut FP 
                                    IntPtr callOutPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    // An entry event for an outgoing HttpWebRequest stream call,
                                    // sent with an empty string and -1 in the status slot.
                                    strspan = Marshal.PtrToStringAnsi(callOutPtr);
                                }
                                else if (methodName.EndsWith("log4net.ILog.Error"))
                                {
                                    // For log4net ILog.Error, only an event with an empty string
                                    // is sent; none of the arguments are read.
                                    if (tlsData == IntPtr.Zero) { break; }
                                    // Sending log4net log FP
                                    IntPtr logPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(logPtr);
                                }
                                else if (methodName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
                                {
                                    // When the native stack-trace flag is 1 and args1 is an
                                    // exception, the exception's details are sent before the
                                    // event. The event is also sent when the flag is off or args1
                                    // is some other object, but a null args1 ends the case with
                                    // nothing sent.
                                    if (tlsData == IntPtr.Zero) { break; }
                                    if (NativeMethodsWrapper.enableStackTraceFromPH_Bridge() == 1)
                                    {
                                        object inst = args1;
                                        if (inst == null) { Log(1, "Enter:Exception instance is passed null"); break; }
                                        // The test is on the type name as text: any runtime type
                                        // whose full name contains Exception passes, and the cast
                                        // on the next line relies on that.
                                        if (inst.GetType().ToString().Contains("Exception"))
                                        {
                                            Exception newException = (Exception)inst;
                                            StackFrame[] s_frame = new StackTrace(newException, true).GetFrames();
                                            int frames = new StackTrace(newException, true).FrameCount;
                                            // An exception that was never thrown has no frame 0,
                                            // and these stay empty.
                                            int line = new StackTrace(newException, true).GetFrame(0)?.GetFileLineNumber() ?? 0;
                                            string fileName = new StackTrace(newException, true).GetFrame(0)?.GetFileName();
                                            string methodNames = new StackTrace(newException, true).GetFrame(0)?.GetMethod().Name.ToString();
                                            string className = new StackTrace(newException, true).GetFrame(0)?.GetMethod().DeclaringType.ToString();
                                            // Joins the declaring type and method of frame 0. For
                                            // example, MyApp.Orders and Save give
                                            // MyApp.Orders.Save; without a frame 0 both parts are
                                            // null and the result is a single dot.
                                            string MethodName = className + "." + methodNames;
                                            // The four calls differ only in two arguments. A
                                            // missing file name is replaced by the literal
                                            // FileName, and the cause is the inner exception's
                                            // ToString when one exists, otherwise the literal
                                            // ExceptionCause:-.
                                            if ((newException.InnerException == null) && (fileName == null))
                                            {
                                                NativeMethodsWrapper.sendStackTraceDetails(tlsData, newException.StackTrace, "FileName", newException.GetType().ToString(), className?.ToString(), newException.Message, MethodName, line, "ExceptionCause:-");
                                            }
                                            else if (newException.InnerException == null)
                                            {
                                                NativeMethodsWrapper.sendStackTraceDetails(tlsData, newException.StackTrace, fileName, newException.GetType().ToString(), className?.ToString(), newException.Message, MethodName, line, "ExceptionCause:-");

                                            }
                                            else if (fileName == null)
                                            {
                                                NativeMethodsWrapper.sendStackTraceDetails(tlsData, newException.StackTrace, "FileName", newException.GetType().ToString(), className?.ToString(), newException.Message, MethodName, line, newException.InnerException.ToString());
                                            }
                                            else
                                            {
                                                NativeMethodsWrapper.sendStackTraceDetails(tlsData, newException.StackTrace, fileName, newException.GetType().ToString(), className?.ToString(), newException.Message, MethodName, line, newException.InnerException.ToString());
                                            }
                                        }
                                    }
                                    // Sending Exception manager log FP
                                    IntPtr exceptionManPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    // The exception-manager event uses the same empty-string, -1
                                    // form as the log4net branch above.
                                    strspan = Marshal.PtrToStringAnsi(exceptionManPtr);
                                }
                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_ASPNET_AND_WEBREQUEST:
                            {
                                // The request-end hooks need context; without a handle nothing is
                                // captured or sent.
                                if (tlsData == IntPtr.Zero) { break; }
                                // Request end on ASP.NET Core. HttpContext is read from args1 as
                                // in the start branch, response headers may be captured, and the
                                // end event is sent with the status code. When the context still
                                // carries ND_ORIG_REQUEST, the flow is then closed with
                                // endFP_Bridge.
                                if (methodName.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext"))
                                {
                                    var context = ((HttpContext)args1.GetType().GetProperty("HttpContext").GetValue(args1));
                                    if (context is null) { Log(1, "FinishPipeline: context null for method:" + methodName); break; }
                                    // statusCode stays -1 when there is no Response object, and a
                                    // value of -1 also prevents header capture below.
                                    int statusCode = -1;
                                    if (context.Response != null)
                                    {
                                        statusCode = context.Response.StatusCode;
                                    }


                                    HttpResponse response = context.Response;

                                    StringBuilder buffer = new StringBuilder();

                                    // Each header becomes key=value, and the pairs are joined with
                                    // &. An = inside a value is escaped as %3d so the pairs can
                                    // still be split, and a multi-valued header is converted to a
                                    // single comma-joined string before escaping.
                                    foreach (KeyValuePair<string, StringValues> resp in response.Headers)
                                    {
                                        String headervalue = new StringBuilder((string)resp.Value).Replace("=", "%3d").ToString();
                                        buffer.Append(resp.Key + "=" + headervalue + "&");
                                    }
                                    // Trailing & and spaces are trimmed, and the text is then cut
                                    // to its first 2048 characters; for example, 3000 characters
                                    // become 2048. The escaping on the next line runs after the
                                    // cut, so the final string can be longer than 2048.
                                    String headerString = buffer.ToString().TrimEnd(new char[] { '&', ' ' });
                                    headerString = (headerString.Length - 2048) <= 0 ? headerString : headerString.Substring(0, 2048);
                                    // This pass escapes separators, quotes and slashes but not %
                                    // or &. For example, Content-Type=text/html; charset%3dutf-8
                                    // becomes Content-Type=text%2Fhtml; charset%3dutf-8.
                                    String headerStr = new StringBuilder(headerString).Replace(",", "%2C").Replace("\n", "%0A").Replace("\r", "%0D").Replace("|", "%7C").Replace("'", "%27").Replace("\"", "%22").Replace("\\", "%5C").Replace(":", "%3A").Replace("^", "%5E").Replace("/", "%2F").ToString();
                                    try
                                    {
                                        // Headers are captured only when the native capture flag
                                        // is 1, the escaped string is non-empty and a status code
                                        // was read. Whenever the flag is on, the per-thread slot
                                        // httpReqRespFlagSlot is reset to 0, whether or not a
                                        // capture happened.
                                        int enablehttpRespCap = NativeMethodsWrapper.getHttpRespCaptureFlag();
                                        if (enablehttpRespCap == 1)
                                        {
                                            if (NativeMethodsWrapper.getHttpRespCaptureFlag() == 1)
                                            {
                                                if (!string.IsNullOrEmpty(headerStr) && !(statusCode == -1))
                                                {
                                                    NativeMethodsWrapper.CaptureHttpReqRespHeaders(tlsData, headerStr, "resp", statusCode);
                                                }
                                            }
                                            Thread.SetData(httpReqRespFlagSlot, 0);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure in the capture step is logged with the line of
                                        // the throwing frame, which is 0 when no line information
                                        // exists, and does not stop the end event below.
                                        int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                                        Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception in httpReqRespFlagSlot: " + e.Message + "---line no=" + lineNo);
                                    }


                                    // The end event carries the response status code in the slot
                                    // that start events fill with -1.
                                    IntPtr responseNoHeader = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", statusCode, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(responseNoHeader);


                                    //collect ND_ORIG_REQUEST from the HttpContext.Items collection
                                    if (context != null && context.Items != null && context.Items.ContainsKey(ND_ORIG_REQUEST))
                                    {
                                        context.Items.Remove(ND_ORIG_REQUEST); // Remove the payload from Items so that further redirections won't resend the header

                                        // endFP_Bridge receives the status code and the entry
                                        // time, and its reply replaces the strspan set just above.
                                        IntPtr endResponse = NativeMethodsWrapper.endFP_Bridge(tlsData, uMethodId, statusCode, startTime); // latency
                                        strspan = Marshal.PtrToStringAnsi(endResponse);
                                    }


                                }
                                else if (methodName.EndsWith("System.Web.HttpRuntime.FinishRequest"))//endFp
                                {
                                    // System.Web request end. The status code is never read here
                                    // and stays -1. The event goes out with 0 as its first time
                                    // argument and startTime only in the later one, and
                                    // endFP_Bridge then closes the flow.
                                    int statusCode = -1;
                                    try
                                    {
                                        // The per-thread request/response flag is set back to 0
                                        // when it holds 1. An empty slot makes the unboxing throw,
                                        // and the catch below absorbs that.
                                        if (httpReqRespFlagSlot != null) if ((Int32)Thread.GetData(Thread.GetNamedDataSlot("httpReqRespFlag")) == 1)
                                            {
                                                Thread.SetData(httpReqRespFlagSlot, 0);
                                            }
                                    }
                                    catch (Exception ex)
                                    {
                                        int lineNo = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                        string stack = Environment.StackTrace;
                                    }

                                    IntPtr responseNoHeader = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", statusCode, 0, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(responseNoHeader);
                                    IntPtr response = NativeMethodsWrapper.endFP_Bridge(tlsData, uMethodId, statusCode, startTime); // latency
                                    strspan = Marshal.PtrToStringAnsi(response);
                                }
                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_HTTP_REQUEST:
                            {
                                // Without context, the current stack trace is handed to the native
                                // layer instead of sending an event, and it is logged locally only
                                // when SendStackTraceData returns true.
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stack = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stack))
                                    {
                                        Log(1, "StackTrace dumped:\n" + stack);
                                    }
                                }
                                else
                                {
                                    // args0 is the called instance, and its runtime type's full
                                    // name chooses between the HttpClient family and the
                                    // HttpWebRequest path below.
                                    Type t1 = args0.GetType();
                                    if (t1 == null) { Log(1, "Type of args[0] returned as null so breaking."); break; }
                                    String t1Name = t1.FullName;
                                    if (t1Name.EndsWith("System.Net.Http.HttpClient") || t1Name.EndsWith("System.Net.Http.HttpClientHandler") || t1Name.EndsWith("System.Net.Http.SocketsHttpHandler"))
                                    {
                                        // A matching instance type with a method name not in this
                                        // list sends nothing. For SendAsync and GetAsync, args1 is
                                        // cast to HttpRequestMessage, and a null value ends the
                                        // case.
                                        if (methodName.EndsWith("System.Net.Http.HttpClient.SendAsync") || methodName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync") || methodName.EndsWith("System.Net.Http.HttpClient.GetAsync") || methodName.EndsWith("System.Net.Http.SocketsHttpHandler.SendAsync"))
                                        {
                                            HttpRequestMessage request = (HttpRequestMessage)args1;
                                            if (request == null) { Log(0, "Enter:HttpRequestMessage passed null"); break; }
                                            int configCallOutBENameType = get_configBackendName();
                                            String backendName = null;
                                            // Names here carry no parameter list. Only
                                            // HttpClient.SendAsync takes the HttpClient-based
                                            // backend name; HttpClient.GetAsync, HttpClientHandler
                                            // and SocketsHttpHandler calls take the handler-based
                                            // name.
                                            if (methodName.EndsWith("System.Net.Http.HttpClient.SendAsync"))
                                            {
                                                backendName = getBackendNameForHttpClient((HttpClient)args0, request, configCallOutBENameType);
                                            }
                                            else
                                            {
                                                backendName = getBackendNameForHttpClientHandler(request, configCallOutBENameType);
                                            }
                                            // HttpHeaders.Contains checks by name only, so an
                                            // existing header is kept whatever its value, and no
                                            // new value is requested from the native layer.
                                            if (!request.Headers.Contains("QualatraNDFPInstance")) //if header is not already set and method used for adding header is called
                                            {
                                                long headvalptr = 0;
                                                IntPtr getHeaderValue = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref headvalptr);
                                                // A null pointer is logged at level 2 and the
                                                // request goes out without the header; the call-out
                                                // event is still sent.
                                                if (getHeaderValue == IntPtr.Zero) { Log(2, "getCallOutInfoHeader returned null for method: " + methodName); }
                                                else
                                                {
                                                    string returnValueHeader = Marshal.PtrToStringAnsi(getHeaderValue);
                                                    if (!string.IsNullOrEmpty(returnValueHeader))
                                                    {
                                                        request.Headers.Add("QualatraNDFPInstance", returnValueHeader);
                                                    }
                                                }
                                            }

                                            // Sending CallOut FP 
                                            IntPtr callOutPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", 200, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                            // Outgoing-call events at entry put 200 in the status
                                            // slot, where the incoming-request start events use
                                            // -1.
                                            strspan = Marshal.PtrToStringAnsi(callOutPtr);
                                        }
                                    }
                                    else
                                    {
                                        // Same header-and-event steps as the GetRequestStream
                                        // hook, except that Add is not preceded by Remove. After
                                        // the event, the request and the handle are passed on to
                                        // getpropogationheader.
                                        if (methodName.EndsWith("System.Net.HttpWebRequest.GetResponse") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
                                        {
                                            if (tlsData == IntPtr.Zero) { break; }
                                            HttpWebRequest req = (HttpWebRequest)args0;
                                            if (req == null)
                                            {
                                                break;
                                            }
                                            int configCallOutBENameType = get_configBackendName();
                                            String backendName = getBackendName(req, configCallOutBENameType);

                                            if (string.IsNullOrEmpty(req.Headers.Get("QualatraNDFPInstance"))) //if header is not already set and method used for adding header is called
                                            {
                                                long headvalptr = 0;
                                                IntPtr getHeaderValue = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref headvalptr);
                                                if (getHeaderValue == IntPtr.Zero) { Log(2, "getCallOutInfoHeader returned null for method: " + methodName); }
                                                else
                                                {
                                                    string returnValueHeader = Marshal.PtrToStringAnsi(getHeaderValue);
                                                    // writing request header "QualatraNDFPInstance"
                                                    if (!string.IsNullOrEmpty(returnValueHeader))
                                                    {
                                                        req.Headers.Add("QualatraNDFPInstance", returnValueHeader);
                                                    }
                                                }

                                            }
                                            // Sending CallOut FP 
                                            IntPtr callOutPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", 200, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                            strspan = Marshal.PtrToStringAnsi(callOutPtr);

                                            Log(0, "Before calling grtpropogationheader function --strspan sendtondc " + strspan);
                                            // getpropogationheader receives the raw args0 object
                                            // and the current handle, after the call-out event has
                                            // been sent and logged.
                                            getpropogationheader(args0, tlsData);
                                        }
                                    }
                                }
                                break;
                            }


                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_NOSQL_DBS:
                            {
                                // In the NoSQL category, a thread without context has its stack
                                // trace dumped the same way as in the HTTP request category.
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stack = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stack))
                                    {
                                        Log(1, "StackTrace dumped:\n" + stack);
                                    }
                                }
                                else if (methodName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
                                {
                                    // Connect resets ND_BE_NAME to an empty string. The
                                    // distributed-cache branch of the DB reader case below sends
                                    // this field as its string.
                                    ND_BE_NAME = "";
                                }
                                else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") ||
                                    methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") ||
                                        methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                {
                                    // args1 is the cache key, but the string sent is an operation
                                    // label chosen by the method-name suffix: GET, SET or
                                    // GET_ASYNC. EndsWith keeps GetString and GetStringAsync
                                    // apart, because the async name does not end in GetString.
                                    Type type1 = args1.GetType();
                                    string key = (string)args1;
                                    if (type1 == null) { Log(0, "Enter:RedisCache object is passed null "); break; }
                                    if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString"))
                                    {
                                        key = "GET";
                                    }
                                    else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString"))
                                    {
                                        key = "SET";
                                    }
                                    else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                    {
                                        key = "GET_ASYNC";
                                    }
                                    // The operation label goes in the string slot, and there is no
                                    // cache name or key hash in this send.
                                    IntPtr redisGetString = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, key, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(redisGetString);
                                }

                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_DBQUERY_READER:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stack = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stack))
                                    {
                                        Log(1, "StackTrace dumped:\n" + stack);
                                    }
                                }
                                else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync") || methodName.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync"))
                                {

                                }
                                else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") ||
                                    methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") ||
                                        methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                {
                                    // In this category, the same cache methods send ND_BE_NAME as
                                    // the string and 1 as the third argument. The hash code of the
                                    // key object args1 goes in the twelfth argument, where every
                                    // other send passes 0.
                                    Type type1 = args1.GetType();
                                    var args1Hash = args1.GetHashCode();
                                    string key = (string)args1;
                                    // A cache without a public parameterless GetString gives
                                    // null here.
                                    string value = (string)args0.GetType().GetMethod("GetString")?.Invoke(args0, null);
                                    if (type1 == null) { Log(0, "Enter:RedisCache object is passed null "); break; }
                                    IntPtr redisGetObject = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 1, ND_BE_NAME, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, args1Hash, 0);
                                    strspan = Marshal.PtrToStringAnsi(redisGetObject);
                                }
                                else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") ||
                                    methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
                                {
                                    // args0 is the command object. Its CommandText is read by
                                    // reflection, and its parameter values are formatted by
                                    // GetParameterValueForSql.
                                    Type select_type = args0.GetType();
                                    if (select_type == null) { Log(1, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient"); break; }
                                    String selectSql = (String)select_type.GetProperty("CommandText").GetValue(args0);
                                    string parameters = null;
                                    try
                                    {
                                        // If formatting the parameters throws, the failure is
                                        // logged and parameters stays null; the query text is
                                        // still sent.
                                        parameters = GetParameterValueForSql(args0);
                                    }
                                    catch (Exception e)
                                    {
                                        int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                                        Log(1, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + e.Message + "---line no=" + lineNo);
                                    }

                                    // SQL text over 2048 characters is cut to its first 2048, so a
                                    // 5000-character statement is sent as 2048. Null or shorter
                                    // text passes through unchanged.
                                    if (!string.IsNullOrEmpty(selectSql) && selectSql.Length > 2048)
                                    {
                                        selectSql = selectSql.Substring(0, 2048);
                                    }
                                    // The formatted parameters go in the tenth argument, which
                                    // every send without parameters leaves null.
                                    IntPtr sqlSelect = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, selectSql, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, parameters, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(sqlSelect);
                                }

                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_MONGODB:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stack = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stack))
                                    {
                                        Log(1, "StackTrace dumped:\n" + stack);
                                    }
                                }
                                else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
                                {
                                    // args0 is the collection. CollectionNamespace.FullName names
                                    // it, and an operation suffix completes the key; for example,
                                    // shop.orders with UpdateManyAsync gives shop.orders_UPDATE.
                                    // The single-document and many-document variants share the
                                    // same suffix.
                                    Type type1 = args0.GetType();
                                    if (type1 == null) { Log(1, "instance is passed null for [" + methodName + "]"); break; }
                                    object collectionNamespace = type1.GetProperty("CollectionNamespace").GetValue(args0);
                                    if (collectionNamespace == null) { Log(1, "collectionNamespace is passed null for [" + methodName + "]"); break; }
                                    string collection = (string)collectionNamespace.GetType().GetProperty("FullName").GetValue(collectionNamespace);
                                    Log(1, "inside mgdentered: collection: " + collection);
                                    // A null collection name still yields a key, because appending
                                    // the suffix to null gives just the suffix, such as _INSERT.
                                    string key = collection;
                                    if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync")) key += "_INSERT";
                                    else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync")) key += "_REPLACE";
                                    else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync")) key += "_UPDATE";
                                    else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync")) key += "_DELETE";
                                    IntPtr MongoDBbSql = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, key, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(MongoDBbSql);

                                }
                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_ORACLE_DBQUERY:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stack = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stack))
                                    {
                                        Log(1, "StackTrace dumped:\n" + stack);
                                    }
                                }
                                else if (methodName.EndsWith("System.Data.OracleClient.OracleConnection.Open"))
                                {

                                }
                                else if (methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
                                {
                                    // The System.Data.OracleClient commands send only the
                                    // truncated CommandText, with no parameter values.
                                    Type select_type = args0.GetType();
                                    if (select_type == null) { Log(0, "Enter:OracleConnection instance is passed null for [" + methodName + "]"); break; }
                                    String selectSql = (String)select_type.GetProperty("CommandText").GetValue(args0);
                                    if (!string.IsNullOrEmpty(selectSql) && selectSql.Length > 2048)
                                    {
                                        selectSql = selectSql.Substring(0, 2048);
                                    }
                                    IntPtr sqlSelect = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, selectSql, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(sqlSelect);
                                }
                                else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
                                {

                                }
                                else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
                                {
                                    // The managed Oracle driver follows the SqlClient pattern: the
                                    // parameters come from GetParameterValueForOracle, a failure
                                    // there is logged, and the text is cut at 2048 characters.
                                    Type select_type = args0.GetType();
                                    if (select_type == null) { Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient"); break; }
                                    String selectSql = (String)select_type.GetProperty("CommandText").GetValue(args0);
                                    string parameters = null;
                                    try
                                    {
                                        parameters = GetParameterValueForOracle(args0);
                                    }
                                    catch (Exception e)
                                    {
                                        int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                                        Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + e.Message + "---line no=" + lineNo);
                                    }

                                    if (!string.IsNullOrEmpty(selectSql) && selectSql.Length > 2048)
                                    {
                                        selectSql = selectSql.Substring(0, 2048);
                                    }
                                    IntPtr sqlSelect = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, selectSql, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, parameters, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(sqlSelect);
                                }

                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_CUSTOM:
                            {
                                // For a configured custom log method, the native layer reports
                                // which argument holds the message, counted from 1: position 1
                                // reads args0 and position 5 reads args4. That argument is used
                                // only when its runtime type is exactly String.
                                if (tlsData == IntPtr.Zero) { break; }
                                try
                                {

                                    int positionOfArgForIlog = NativeMethodsWrapper.getArgsPosForCustomLog(methodName);

                                    String logMessage = null;

                                    // A null argument at the chosen position makes GetType throw.
                                    // The catch below logs this and sends the event with the
                                    // method name as its string.
                                    if (positionOfArgForIlog == 1)
                                    {
                                        if (args0.GetType() == typeof(String))
                                        {
                                            logMessage = ((String)args0);
                                        }
                                    }
                                    else if (positionOfArgForIlog == 2)
                                    {
                                        if (args1.GetType() == typeof(String))
                                        {
                                            logMessage = ((String)args1);
                                        }
                                    }
                                    else if (positionOfArgForIlog == 3)
                                    {
                                        if (args2.GetType() == typeof(String))
                                        {
                                            logMessage = ((String)args2);
                                        }
                                    }
                                    else if (positionOfArgForIlog == 4)
                                    {
                                        if (args3.GetType() == typeof(String))
                                        {
                                            logMessage = ((String)args3);
                                        }
                                    }
                                    else if (positionOfArgForIlog == 5)
                                    {
                                        if (args4.GetType() == typeof(String))
                                        {
                                            logMessage = ((String)args4);
                                        }
                                    }
                                    else if (positionOfArgForIlog > 5 || positionOfArgForIlog <= 0)
                                    {
                                        // Positions outside 1 to 5 are only logged; logMessage
                                        // stays null and the event is still sent.
                                        Log(0, "Position of argument in method is greater than 4 or equal to 0 and currently we do not handle for these cases.");
                                    }
                                    // A null or empty message skips dumpLogMessage_Bridge but not
                                    // the event that follows.
                                    if (!string.IsNullOrEmpty(logMessage))
                                    {
                                        // send non-blocking message to unmanaged layer
                                        NativeMethodsWrapper.dumpLogMessage_Bridge(tlsData, logMessage);
                                    }
                                    // A normal custom-log event has an empty string; the method
                                    // name appears only in the event sent from the catch.
                                    IntPtr logPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(logPtr);
                                }
                                catch (Exception e)
                                {
                                    int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                                    Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + e.Message + "---line no=" + lineNo);
                                    // The flow event is sent here too when the steps above threw
                                    // before sending it.
                                    IntPtr customExceptionMessage = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, methodName, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(customExceptionMessage);
                                }

                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_PH_METHOD:
                            {
                                // startFp
                                int exitFlag = 0;
                                // Starts a flow in the native layer under the method name, with
                                // the literal btStr as its third argument; exitFlag is passed by
                                // reference for the native call to set.
                                NativeMethodsWrapper.startFP_BridgeCore(null, methodName, "btStr", null, null, null, 0, startTime, ref exitFlag); // newCounter is null
                                // The handle is read back from the native layer, replacing the
                                // HelperThreadLocal value, so the flow just started is the one the
                                // event reports. The event carries the method name.
                                tlsData = NativeMethodsWrapper.getTlsData_Bridge();
                                if (tlsData == IntPtr.Zero) { break; }
                                IntPtr offlinePtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, methodName, -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                strspan = Marshal.PtrToStringAnsi(offlinePtr);
                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_WCF:
                            {
                                // For RabbitMQ consume and publish, the text of args0 becomes a
                                // connection string through getConnectionStringForMQ, which is
                                // passed to getCallOutInfoHeader as the backend name. An event
                                // with an empty string is then sent; the two branches do the same
                                // steps.
                                if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
                                {
                                    string arg0str = args0.ToString();
                                    string connString = getConnectionStringForMQ(arg0str);

                                    long headvalptr = 0;
                                    IntPtr getHeaderValue = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, connString, ref headvalptr);
                                    IntPtr offlinePtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(offlinePtr);
                                }
                                else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
                                {
                                    string arg0str = args0.ToString();
                                    string connString = getConnectionStringForMQ(arg0str);

                                    long headvalptr = 0;
                                    IntPtr getHeaderValue = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, connString, ref headvalptr);
                                    IntPtr offlinePtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                    strspan = Marshal.PtrToStringAnsi(offlinePtr);
                                }
                                break;
                            }
                        case (int)CALL_OUT_MATCH_RESULT.CALLOUT_INTERFACE_tlsDATA_INSTALLER:
                            {
                                if (tlsData == IntPtr.Zero) { break; }
                                // The handle is installed into the native layer only when the
                                // depth read before this entry is zero or below. The event is then
                                // sent and the depth raised, in that order.
                                Int64 helperDepth = HelperThreadLocal.getHelperDepth();
                                if (helperDepth <= 0) NativeMethodsWrapper.setTlsData_Bridge(tlsData);
                                // dump FP to NDData
                                IntPtr sentToNdPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                strspan = Marshal.PtrToStringAnsi(sentToNdPtr);

                                HelperThreadLocal.incrementHelperDepth(methodName);
                                break;
                            }
                        default:
                            {
                                // Any other category sends a plain event with an empty string when
                                // there is context, and nothing otherwise.
                                if (tlsData == IntPtr.Zero) { break; }
                                IntPtr sentToNdPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                                strspan = Marshal.PtrToStringAnsi(sentToNdPtr);
                                break;
                            }

                    }
                }
                else
                {
                    // For methods with no category and no context, only Socket.InitializeSockets
                    // has its stack logged, and only locally; unlike the category branches,
                    // nothing goes to SendStackTraceData.
                    if (tlsData == IntPtr.Zero)
                    {
                        if (methodName.EndsWith("System.Net.Sockets.Socket.InitializeSockets"))
                        {
                            string stack = Environment.StackTrace;
                            Log(1, "StackTrace dumped:\n" + stack);
                        }
                    }
                    else
                    {
                        // With context, the handle is logged as a decimal number and a plain event
                        // with an empty string is sent.
                        Log(1, "HERE tlsdata:" + tlsData.ToString());
                        IntPtr sentToNdPtr = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, uMethodId, 0, "", -1, startTime, (UInt64)(Thread.CurrentThread.ManagedThreadId), 0, null, null, startTime, 0, 0);
                        strspan = Marshal.PtrToStringAnsi(sentToNdPtr);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from anywhere in the try, including casts and reflection on
                // unexpected arguments, are logged at level 0 with the line of the throwing frame
                // and are not rethrown.
                int lineNo = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNo);
            }
        }
    }
}
