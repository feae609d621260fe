/*
 * Reports each entry into an instrumented method to a native agent through NativeMethodsWrapper.
 * MgdEnteredFunction64 turns the function id into a method name and a callout kind, caching both
 * in methodNameMap and calloutMap, then switches on the kind. Each case reads details from the
 * method's arguments by cast or reflection, such as URLs, response headers, SQL text and backend
 * names, and sends them with the current flow handle through SendToNDC_Bridge. Thread-pool hops
 * carry that handle between threads through async_op_hashmap under lockObject. When the native
 * side flags an injected fault, an error event is sent and a HavocException is thrown, the one
 * exception the outer catch rethrows.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Text;
using System.Web;
using ILRewriteProfilerHelper.Transport;
using System.Diagnostics;
using ILRewriteProfilerHelper;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using ILRewriteProfilerHelper.AzureFunctions;
using System.Reflection;
using ILRewriteProfilerHelper.Callouts.Implementations;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Entry hook for an instrumented method. functionInfo is the id used for every native
        /// lookup and both caches, and methodId is not read. startTime goes into both start-time
        /// slots of most entry events. args0 to args4 hold the method's leading arguments, and the
        /// instance-method branches use args0 as the instance. backendName, query and
        /// sequence_number are by-reference results: branches that find a backend, SQL text or
        /// header sequence write them back to the caller, and they keep those values even when a
        /// later step throws.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public static void MgdEnteredFunction64(uint methodId, long functionInfo, long startTime, object args0, object args1, object args2, object args3, object args4, ref string backendName, ref string query, ref long sequence_number)
        {
            // HelperThreadLocal.baseTime is filled lazily. While it still holds DateTime.MinValue
            // it is set to the Unix epoch, and later entries leave it alone because the test then
            // fails.
            if (HelperThreadLocal.baseTime == DateTime.MinValue)
                HelperThreadLocal.baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            // methodName is declared outside the try so the outer catch can put it in its log
            // message. It stays null only if the name lookup below yields null.
            String methodName = null;

            // The signed functionInfo is reinterpreted as the unsigned id that the native helpers
            // and both caches are keyed by. In the default unchecked context a negative value
            // wraps instead of throwing, so -1 becomes 18446744073709551615.
            ulong functionId = (ulong)functionInfo;
            IntPtr methodNamePtr = System.IntPtr.Zero;
            // The name is resolved through the native side once per id, and later entries for the
            // same function read it from methodNameMap. This lookup and the resolution run before
            // the try, so a failure here leaves the method instead of being logged by the outer
            // catch.
            if (methodNameMap.ContainsKey(functionId))
            {
                methodName = methodNameMap[functionId];
            }
            else
            {
                // getName returns a pointer to an ANSI string, and PtrToStringAnsi copies it into
                // a managed string. A zero pointer yields null, which is cached like any other
                // name. The first StartsWith call on a null name inside the try then throws
                // NullReferenceException, and the outer catch logs it.
                methodNamePtr = NativeMethodsWrapper.getName(functionId);
                methodName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(methodNamePtr);
                methodNameMap[functionId] = methodName;
            }
            try
            {
                // This is the flow handle the thread holds when the method is entered. The
                // branches treat IntPtr.Zero as "no flow" and mostly leave early. Several cases
                // replace the handle: the ASP.NET Core case builds one from the request, the async
                // cases restore one handed over from another thread, and the custom-entry and
                // Azure Functions cases fetch the handle of a flow they have just started.
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                int calloutInfo = 0;
                // isCallOut classifies each function once, and its answer is cached in calloutMap
                // just like the name. A value of 0 marks a plain instrumented method, handled by
                // the else branch at the end of the try. Any other value selects a case of the
                // switch, and a value that matches no case goes to default.
                if(calloutMap.ContainsKey(functionId))
                {
                    calloutInfo = calloutMap[functionId];
                }
                else
                {
                    calloutInfo = NativeMethodsWrapper.isCallOut(functionId);
                    calloutMap[functionId] = calloutInfo;
                }


                if (calloutInfo != 0)
                {
                    // In the cases that test names, a method matches on its name prefix up to the
                    // opening parenthesis. All overloads of one method therefore share a branch. A
                    // name that fits no prefix in its case reports nothing and only reaches that
                    // case's closing break.
                    switch (calloutInfo)
                    {
                        // This case handles the start of an inbound request. url starts as
                        // "UnknownUrl" and is replaced only on the ASP.NET Core path. The classic
                        // ASP.NET path below reports that default text. customHeaders stays null
                        // unless the ASP.NET Core path reads the header.
                        case (int)MethodArgIndex.NDF_API_ASPNET_PROCESSREQUEST:
                            String url = "UnknownUrl";
                            String customHeaders = null;
                            // On the ASP.NET Core path, args1 is the context object passed to
                            // ProcessRequestAsync, and its HttpContext property is read by
                            // reflection, so only that property's presence matters. A null args1
                            // makes GetType throw NullReferenceException, which the outer catch
                            // logs.
                            if (methodName.StartsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync("))
                            {
                                Type type = args1.GetType();
                                if (type == null)
                                {
                                    Log(MSG_ERROR, "The type object is null", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }


                                // GetProperty returns null when no public HttpContext property
                                // exists, and GetValue on that null then throws into the outer
                                // catch. A property that exists but holds null is caught by the
                                // check that follows.
                                HttpContext context = (HttpContext)type.GetProperty("HttpContext")
                                .GetValue(args1, null);

                                if (context == null)
                                {
                                    Log(MSG_ERROR, "HttpContext is passed null for ProcessRequestNotificationPrivate", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                // The path and the query string are joined as received, and the
                                // query keeps its leading '?'. A request for /orders with id=5
                                // gives "/orders?id=5". A request with no query gives just
                                // "/orders".
                                string path = context.Request.Path;
                                url = path + context.Request.QueryString;

                                // The propagation header is read from the incoming request as a
                                // string. A missing header gives null, and the StringValues
                                // conversion joins several values with commas. The header, the
                                // URL, the context and args1 all go to getTlsData, which returns
                                // the handle for this request.
                                customHeaders = (string)context.Request.Headers["QualatraNDFPInstance"];

                                tlsData = HelperThreadLocal.getTlsData(context, customHeaders, url, args1);

                                // A zero handle from getTlsData means no flow exists for this
                                // request. The case then leaves before any event is sent and
                                // before the helper depth is raised.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }




                                // injectErrorAspNetCore is reset to 0 before the call, so a
                                // non-zero value afterwards can only come from the native side.
                                // The request-entry event carries the URL in its URL slot and -1
                                // in the status slot, where the exit branches later pass the real
                                // response status.
                                int injectErrorAspNetCore = 0;
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(
            tlsData,
                                 functionId,
                                 (int)StageInfo.STAGE_INBOUND_PROCESS,
                                 url,
                                 -1,
                                 startTime,
                                 (ulong)Thread.CurrentThread.ManagedThreadId,
                                 EXCLUDE_BT,
                                 null,
                                 null,
                                 startTime,
                                 backendName, ref injectErrorAspNetCore
                                 , 0,
                                 0
                                 );

                                // Check if error injection is enabled for this flow
                                if (injectErrorAspNetCore != 0)
                                {
                                    // Send error event to record the injected error
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(
                                        tlsData,
                                        functionId,
                                        (int)StageInfo.STAGE_ERROR,         // Stage error for recording
                                        "",                                // No specific URL
                                        StatusCodes.Status503ServiceUnavailable,   // 503 Service Unavailable status
                                        0,                          // No start time
                                        (ulong)Thread.CurrentThread.ManagedThreadId,
                                        EXCLUDE_BT,
                                        null,
                                        null,
                                        startTime,
                                        0,                            // No sequence number
                                        0
                                    );

                                    // End flow properly to avoid leaks
                                    NativeMethodsWrapper.endFP_Bridge(
                                        tlsData,
                                        0,
                                        StatusCodes.Status503ServiceUnavailable,
                                        startTime
                                   );

                                    // Free resources
                                    NativeMethodsWrapper.freeTLSData(tlsData);

                                    // The Exception class is being caught in other agent code, using specific custom exception for this error
                                    throw new HavocException("The inbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                // On the normal path the pointer returned by the entry event is
                                // copied into the shared strspan string, and a zero pointer gives
                                // null. Most reporting branches below end the same way, so strspan
                                // holds the text returned by the latest event this method sent.
                                IntPtr nd = rc;

                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);

                                // The helper depth is raised only after a flow is confirmed and
                                // its event sent. An early break or the fault throw leaves the
                                // depth unchanged. MOVENEXT_METHOD reads this depth to decide
                                // whether to push the handle back to the native side.
                                HelperThreadLocal.incrementHelperDepth(methodName);
                                break;
                            }
                            // On the classic ASP.NET path no request object is read. The event
                            // therefore carries the "UnknownUrl" default and the thread's handle
                            // as found, with no zero test before the native call.
                            if (methodName.StartsWith("System.Web.HttpRuntime.ProcessRequestNoDemand("))
                            {
                                // codeId is this path's fault flag. Unlike the ASP.NET Core path,
                                // its fault handling sends only the error event before it throws.
                                // It makes no endFP_Bridge or freeTLSData call.
                                int codeId = 0;
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(
                                                                    tlsData,
                                                                     functionId,
                                                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                     url,
                                                                     -1,
                                                                     startTime,
                                                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                     EXCLUDE_BT,
                                                                     null,
                                                                     null,
                                                                     startTime,
                                                                     backendName, ref codeId,
                                                                     0,
                                                                     0
                                                                     );

                                // Check if error injection is enabled for this flow
                                if (codeId != 0)
                                {
                                    // Send error event to record the injected error
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(
                                        tlsData,
                                        functionId,
                                        (int)StageInfo.STAGE_ERROR,         // Stage error for recording
                                        "",                                // No specific URL
                                        StatusCodes.Status503ServiceUnavailable,   // 503 Service Unavailable status
                                        0,                          // No start time
                                        (ulong)Thread.CurrentThread.ManagedThreadId,
                                        EXCLUDE_BT,
                                        null,
                                        null,
                                        startTime,
                                        0,                            // No sequence number
                                        0
                                    );



                                    throw new HavocException("The inbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                IntPtr nd = rc;

                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);

                                // The depth is raised here just as on the ASP.NET Core path, so
                                // later MOVENEXT_METHOD entries on this thread see a depth above
                                // zero.
                                HelperThreadLocal.incrementHelperDepth(methodName);
                                break;
                            }
                            // A Logger.logfile entry goes on only when a flow exists and
                            // SetenableNDNFDataTransferForPH returns non-zero. In every other case
                            // the branch leaves early. It sends no event either way.
                            if (methodName.StartsWith("Logger.logfile("))
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }
                                int enableNFDataTransfer = NativeMethodsWrapper.SetenableNDNFDataTransferForPH();
                                if (enableNFDataTransfer == 0)
                                {
                                    break;
                                }
                                // args1 is cast directly to string. A non-string argument throws
                                // InvalidCastException, which the outer catch logs.
                                string logvalue = (string)args1;
                                break;
                            }
                            // Other method names under this kind land here and report nothing.
                            break;
                        // ASYNC_CALL carries the flow handle across thread-pool hops. The
                        // enqueue-side methods store the current handle under the hash code of the
                        // work item. The execute-side methods take the handle out under the same
                        // key and install it on the thread now running. A hand-off succeeds only
                        // when the store side hashes the same object the take side hashes, which
                        // is why each method reads args0 or args1 as shown.
                        case (int)callouts.ASYNC_CALL:
                            if (methodName.StartsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper("))
                            {
                                // An enqueuing thread with no flow has nothing to hand over, so
                                // the work item is not recorded.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }
                                object obj = args0;

                                if (obj == null)
                                {
                                    Log(MSG_ERROR, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }


                                // GetHashCode returns an int, which is widened here to the long
                                // key of async_op_hashmap. The map is keyed by hash code and does
                                // not hold the object itself.
                                long objectIdAOP = obj.GetHashCode();
                                // lockObject serializes the map between the enqueuing thread and
                                // the worker that later consumes the entry. If the key is already
                                // present, its entry is replaced, so for a given hash the handle
                                // stored last wins.
                                lock (lockObject)
                                {
                                    if (!async_op_hashmap.ContainsKey(objectIdAOP))
                                        async_op_hashmap.Add(objectIdAOP, tlsData);
                                    else
                                    {
                                        async_op_hashmap.Remove(objectIdAOP);
                                        async_op_hashmap.Add(objectIdAOP, tlsData);
                                    }

                                }
                            }
                            else if (methodName.StartsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem("))
                            {
                                // ExecuteWorkItem is the take side for QueueUserWorkItemHelper and
                                // finds the stored handle under args0, the work item itself.
                                object param0 = args0;

                                if (param0 == null)
                                {
                                    Log(MSG_ERROR, "AsyncOP ExecuteWorkItem- 0th argument passed null", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }


                                long param0ObjId = param0.GetHashCode();

                                lock (lockObject)
                                {
                                    // TryGetValue overwrites tlsData. A missing key sets it to
                                    // IntPtr.Zero, and the test below turns that into an early
                                    // exit. The entry is removed inside the same lock, so each
                                    // stored handle is consumed once.
                                    async_op_hashmap.TryGetValue(param0ObjId, out tlsData);
                                    bool isRemoved = async_op_hashmap.Remove(param0ObjId);
                                }

                                // With no stored handle the worker thread's own thread-local
                                // handle stays as it was, and nothing is reported.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                // The depth is raised first, and then the handle is installed on
                                // this worker thread. Later entries on the thread then find the
                                // flow through HelperThreadLocal.getTlsData.
                                HelperThreadLocal.incrementHelperDepth(methodName);
                                HelperThreadLocal.setTlsData(tlsData);
                            }
                            else if (methodName.StartsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow("))
                            {
                                // ScheduleCallbackLowPriNoFlow is another enqueue-side method. Its
                                // callback object arrives in args1, and it is stored exactly as in
                                // the QueueUserWorkItemHelper case.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                object param1 = args1;
                                if (param1 == null)
                                {
                                    Log(MSG_ERROR, "AsyncOP [" + methodName + "] 1st argument passed null", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                long param1ObjId = param1.GetHashCode();
                                lock (lockObject)
                                {
                                    if (!async_op_hashmap.ContainsKey(param1ObjId))
                                        async_op_hashmap.Add(param1ObjId, tlsData);
                                    else
                                    {
                                        async_op_hashmap.Remove(param1ObjId);
                                        async_op_hashmap.Add(param1ObjId, tlsData);
                                    }

                                }
                            }
                            else if (methodName.StartsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest("))
                            {
                                // OnBeginRequest is the take side for handles stored by
                                // ScheduleCallbackLowPriNoFlow and looks them up under args0. The
                                // lookup and the removal run under two separate locks. A missing
                                // entry leaves tlsData at IntPtr.Zero.
                                object param0 = args0;
                                if (param0 == null)
                                {
                                    Log(MSG_ERROR, "AsyncOP [" + methodName + "] 0th argument passed null for thread id: [" + Thread.CurrentThread.ManagedThreadId + "]", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                long param0ObjId = param0.GetHashCode();
                                lock (lockObject)
                                {
                                    async_op_hashmap.TryGetValue(param0ObjId, out tlsData);
                                }
                                lock (lockObject)
                                {
                                    bool isRemoved = async_op_hashmap.Remove(param0ObjId);
                                }

                                if (tlsData == IntPtr.Zero)
                                {
                                    // When no hand-off entry is found,
                                    // getTlsData_from_Bridge_Context_Items is tried as a second
                                    // source. If it also returns zero, the request is not
                                    // reported.
                                    tlsData = getTlsData_from_Bridge_Context_Items(methodName);
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }
                                }
                                // The handle is installed on this thread before the depth is
                                // raised and the entry event sent. Later entries of this request
                                // on the same thread therefore find the flow.
                                HelperThreadLocal.setTlsData(tlsData);
                                HelperThreadLocal.incrementHelperDepth(methodName);

                                int injectErrorAspNetCore = 0;

                                // The event sends an empty URL because this branch reads nothing
                                // from the request object.
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(
                                                                    tlsData,
                                                                     functionId,
                                                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                     "",
                                                                      -1,
                                                                     startTime,
                                                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                     EXCLUDE_BT,
                                                                     null,
                                                                     null,
                                                                     startTime,
                                                                     backendName,
                                                                     ref injectErrorAspNetCore,
                                                                      0, 0

                                     );

                                if (injectErrorAspNetCore != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(
tlsData,
                                            functionId,
                                        (int)StageInfo.STAGE_ERROR,
                                        "",
                                        StatusCodes.Status503ServiceUnavailable,
                                         0,
                                        (ulong)Thread.CurrentThread.ManagedThreadId,
                                        EXCLUDE_BT,
                                        null,
                                        null,
                                        startTime,
                                        0,
                                        0


                                );

                                    // As on the classic ASP.NET path, this fault path neither ends
                                    // the flow nor frees the handle before it throws.
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");

                                }

                                IntPtr nd = rc;
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);

                                break;
                            }
                            else if (methodName.StartsWith("System.Net.HttpWebRequest.GetRequestStream(") ||
                                    methodName.StartsWith("System.Net.HttpWebRequest.BeginGetRequestStream("))
                            {

                                // This outbound HttpWebRequest request-stream call is reported
                                // only inside an existing flow.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }


                                // The hard cast keeps a null as null and throws
                                // InvalidCastException for any other type, which the outer catch
                                // logs. The null test below makes the branch leave without a
                                // header or an event.
                                HttpWebRequest request = (HttpWebRequest)args0;
                                if (request == null)
                                {
                                    break;
                                }

                                // getBackendName receives the request and the configured value
                                // from get_configBackendName. Its result goes straight into the
                                // caller's backendName through the ref parameter.
                                int configBackendName = get_configBackendName();
                                backendName = getBackendName(request, configBackendName);

                                // The propagation header is added only when the request has no
                                // non-empty value. A request stamped by an earlier call therefore
                                // keeps its header and sequence number. An existing empty value is
                                // removed first, because Add on the header collection would
                                // otherwise combine it with the new one.
                                if (string.IsNullOrEmpty(request.Headers.Get("QualatraNDFPInstance")))
                                {
                                    // getCallOutInfoHeader receives the handle, the backend name
                                    // and sequence_number by reference, so the caller sees any
                                    // sequence number it writes. A zero pointer or an empty string
                                    // leaves the request without the header.
                                    IntPtr intPtrHeader = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref sequence_number);
                                    if (intPtrHeader != IntPtr.Zero)
                                    {
                                        String headerStr = Marshal.PtrToStringAnsi(intPtrHeader);
                                        if (!String.IsNullOrEmpty(headerStr))
                                        {
                                            request.Headers.Remove("QualatraNDFPInstance");
                                            request.Headers.Add("QualatraNDFPInstance", headerStr);
                                        }
                                    }
                                }
                                // The outbound call is reported with the same stage constant as
                                // inbound entries, and backendName names the target. The URL slot
                                // stays empty.
                                int injectError = 0;
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                     functionId,
                                                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                     "",
                                                                     -1,
                                                                     startTime,
                                                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                     EXCLUDE_BT,
                                                                     null,
                                                                     null,
                                                                     startTime,
                                                                     backendName,
                                                                     ref injectError,
                                                                     0,
                                                                     0);

                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         "",
                                                                         StatusCodes.Status503ServiceUnavailable,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         EXCLUDE_BT,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         0,
                                                                         0);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                break;

                            }
                            else if (methodName.StartsWith("log4net.ILog.Error("))
                            {
                                // A log4net Error call is reported as a plain event with an empty
                                // URL once a flow exists. The message arguments are not read here.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                int codeId = 0;

                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                   functionId,
                                                                   (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                   "",
                                                                   -1,
                                                                   startTime,
                                                                   (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                   EXCLUDE_BT,
                                                                   null,
                                                                   null,
                                                                   startTime,
                                                                   backendName, ref codeId, 0, 0);

                                if (codeId != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                       functionId,
                                                       (int)StageInfo.STAGE_ERROR,
                                                       "",
                                                       StatusCodes.Status503ServiceUnavailable,
                                                       0,
                                                       (ulong)Thread.CurrentThread.ManagedThreadId,
                                                       EXCLUDE_BT,
                                                       null,
                                                       null,
                                                       startTime,
                                                       0,
                                                       0);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                break;

                            }
                            else if (methodName.StartsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException("))
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                // Exception details are sent only when
                                // enableStackTraceFromPH_Bridge returns exactly 1. For any other
                                // value the branch goes straight to the entry event.
                                int stackTraceforEx = NativeMethodsWrapper.enableStackTraceFromPH_Bridge();
                                if (stackTraceforEx == 1)
                                {
                                    // args1 is the exception handed to HandleException. A null
                                    // value ends the branch before the entry event is sent, while
                                    // a non-exception type skips only the detail step.
                                    object excObject = args1;


                                    if (excObject == null)
                                    {
                                        Log(MSG_ERROR, "Enter:Exception instance is passed null", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                        break;
                                    }
                                    // This is a name test, so a type whose name contains
                                    // "Exception" is cast. The first frame supplies the file,
                                    // line, method and declaring type; an exception that was never
                                    // thrown has no frame, and these stay empty.
                                    if (excObject.GetType().ToString().Contains("Exception"))
                                    {
                                        Exception Ex = (Exception)excObject;
                                        StackFrame[] frames = new StackTrace(Ex, true).GetFrames();
                                        int frameCount = new StackTrace(Ex, true).FrameCount;

                                        int lineNumber = new StackTrace(Ex, true).GetFrame(0)?.GetFileLineNumber() ?? 0;

                                        string fileName = new StackTrace(Ex, true).GetFrame(0)?.GetFileName();


                                        string funName = new StackTrace(Ex, true).GetFrame(0)?.GetMethod().Name.ToString();

                                        string className = new StackTrace(Ex, true).GetFrame(0)?.GetMethod().DeclaringType.ToString();

                                        // typeAndCallingmethod joins the declaring type and the
                                        // method name. For className "Shop.Cart" and funName "Add"
                                        // it is "Shop.Cart.Add". When there is no frame both are
                                        // null, and string concatenation treats null as empty
                                        // text, giving just ".".
                                        string typeAndCallingmethod = className + "." + funName;


                                        // There are four cases. A missing file name is sent as
                                        // "FileName". A missing inner exception is sent as
                                        // "ExceptionCause:-". Each case passes "Class.Method".
                                        if (Ex.InnerException == null && fileName == null)
                                        {
                                            NativeMethodsWrapper.sendStackTraceDetails(tlsData, Ex.StackTrace, "FileName", Ex.GetType().ToString(), className?.ToString(), Ex.Message, typeAndCallingmethod, lineNumber, "ExceptionCause:-");
                                        }
                                        else if (Ex.InnerException == null)
                                        {
                                            NativeMethodsWrapper.sendStackTraceDetails(tlsData, Ex.StackTrace, fileName, Ex.GetType().ToString(), className?.ToString(), Ex.Message, typeAndCallingmethod, lineNumber, "ExceptionCause:-");
                                        }
                                        else if (fileName == null)
                                        {
                                            NativeMethodsWrapper.sendStackTraceDetails(tlsData, Ex.StackTrace, "FileName", Ex.GetType().ToString(), className?.ToString(), Ex.Message, typeAndCallingmethod, lineNumber, Ex.InnerException.ToString());
                                        }
                                        else
                                        {
                                            NativeMethodsWrapper.sendStackTraceDetails(tlsData, Ex.StackTrace, fileName, Ex.GetType().ToString(), className?.ToString(), Ex.Message, typeAndCallingmethod, lineNumber, Ex.InnerException.ToString());
                                        }



                                    }

                                }
                                // The entry event is sent whether or not exception details went
                                // out above. It is skipped only when the exception argument was
                                // null.
                                int injectError = 0;

                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                     functionId,
                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                     "",
                                     -1,
                                     startTime,
                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                     EXCLUDE_BT,
                                     null,
                                     null,
                                     startTime,
                                     backendName,
                                     ref injectError,
                                     0,
                                     0
                                     );

                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         "",
                                                                         StatusCodes.Status503ServiceUnavailable,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         EXCLUDE_BT,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         0,
                                                                         0);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                break;

                            }
                            break;
                        // This case handles request end. Without a flow handle there is nothing to
                        // close, so the miss is logged with the method name and the thread id.
                        case (int)callouts.TX_EXIT:
                            if (tlsData == IntPtr.Zero)
                            {
                                Log(MSG_ERROR, "Break as tlsData is null from Bridge, CallContext and ND_TX_DATA for method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "]", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                break;
                            }

                            if (methodName.StartsWith("Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext("))
                            {
                                // DisposeContext also receives the context object in args1, and
                                // its HttpContext is read through reflection as on entry. A
                                // missing property throws into the outer catch.
                                HttpContext context1 = (HttpContext)args1.GetType().GetProperty("HttpContext")
                                   .GetValue(args1, null);

                                if (context1 == null)
                                {
                                    Log(MSG_ERROR, "FinishPipeline: context null for method:" + methodName, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");

                                    break;
                                }
                                // statusCode stays -1 when no response object exists. That -1 also
                                // turns off the header capture below and is what the exit event
                                // reports.
                                int statusCode = -1;
                                if (context1.Response != null)
                                {
                                    statusCode = context1.Response.StatusCode;
                                }

                                HttpResponse Response = context1.Response;
                                // Response headers are flattened into key=value pairs joined by
                                // '&'. Any '=' inside a value is escaped to %3d, so the only '='
                                // left in a pair separates key from value. StringValues.ToString
                                // joins a multi-valued header with commas. Content-Type
                                // "text/html; charset=utf-8" and Server "Kestrel" give
                                // "Content-Type=text/html; charset%3dutf-8&Server=Kestrel&".
                                StringBuilder httpHeaders = new StringBuilder();
                                foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> header in Response.Headers)
                                {
                                    String sbString = new StringBuilder(header.Value.ToString()).Replace("=", "%3d").ToString();
                                    httpHeaders.Append(header.Key + "=" + sbString + "&");
                                }
                                // The trailing '&' and any spaces are trimmed, and the text is
                                // then cut to its first 2048 characters, so a 3000-character
                                // string keeps characters 0 through 2047. The cut comes before the
                                // second escaping pass, so the text sent can end up longer than
                                // 2048.
                                String HttpReqdata = httpHeaders.ToString().TrimEnd('&', ' ');
                                if (HttpReqdata.Length > 2048)
                                {
                                    HttpReqdata = HttpReqdata.Substring(0, 2048);
                                }
                                // The second pass swaps ten characters for percent codes: comma,
                                // newline, carriage return, both quote marks, backslash, '|', ':',
                                // '^' and '/'. '%' itself is not escaped, so the earlier %3d
                                // passes through unchanged. In the example, "text/html" becomes
                                // "text%2Fhtml".
                                String sbHTTPHeader =
                                    new StringBuilder(HttpReqdata)
                                                    .Replace(",", "%2C")
                                                    .Replace("\n", "%0A")
                                                    .Replace("\r", "%0D")
                                                    .Replace("'", "%27")
                                                    .Replace("\"", "%22")
                                                    .Replace("\\", "%5C")
                                                    .Replace("|", "%7C")
                                                    .Replace(":", "%3A")
                                                    .Replace("^", "%5E")
                                                    .Replace("/", "%2F")
                                                    .ToString();
                                try
                                {


                                    // Headers are captured only when some text was collected and
                                    // the status is known. The per-thread flag slot is then reset
                                    // to 0. A failure in either step is logged and does not stop
                                    // the exit event.
                                    if (!string.IsNullOrEmpty(sbHTTPHeader) && statusCode != -1)
                                    {
                                        NativeMethodsWrapper.CaptureHttpReqRespHeaders(tlsData, sbHTTPHeader, "resp", statusCode);
                                    }
                                    Thread.SetData(httpReqRespFlagSlot, 0);

                                }
                                catch (Exception ex)
                                {

                                    int lineNoEx = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                                    Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception in httpReqRespFlagSlot: " + ex.Message + "---line no=" + lineNoEx.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                }
                                // The exit event carries the real response status in the slot the
                                // entry events fill with -1.
                                int injectError = 0;
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(
                                                                  tlsData,
                                                                   functionId,
                                                                   (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                   "",
                                                                   statusCode,
                                                                   startTime,
                                                                   (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                   EXCLUDE_BT,
                                                                   null,
                                                                   null,
                                                                   startTime,
                                                                   backendName,
                                                                   ref injectError,
                                                                   0,
                                                                   0
                                                                   );

                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(
    tlsData,
                                            functionId,
                                        (int)StageInfo.STAGE_ERROR,
                                        "",
                                        StatusCodes.Status503ServiceUnavailable,
                                         0,
                                        (ulong)Thread.CurrentThread.ManagedThreadId,
                                        EXCLUDE_BT,
                                        null,
                                        null,
                                        startTime,
                                        0,
                                        0

                                );

                                    // The injected fault ends the flow with the real status code
                                    // and frees the handle before throwing a HavocException, the
                                    // one exception the outer catch lets reach the application.
                                    IntPtr rcEndFp = NativeMethodsWrapper.endFP_Bridge(
            tlsData,
                                 functionId,
                                  statusCode,
                                  startTime
                                 );

                                    NativeMethodsWrapper.freeTLSData(tlsData);

                                    throw new HavocException("503");

                                }
                                IntPtr nd = rc;
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);
                                // The flow is ended only while the context still carries the
                                // ND_ORIG_REQUEST item. The item is removed first, so a second
                                // DisposeContext for the same context will not end the flow again.
                                // strspan then holds the endFP_Bridge result in place of the exit
                                // event's result.
                                if (context1 != null && context1.Items != null && context1.Items.ContainsKey(ND_ORIG_REQUEST))
                                {
                                    context1.Items.Remove(ND_ORIG_REQUEST);
                                    IntPtr rcEndFp = NativeMethodsWrapper.endFP_Bridge(
tlsData,
                                     functionId,
                                      statusCode,
                                      startTime
                                     );
                                    strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rcEndFp);
                                }
                                break;
                            }
                            // On classic ASP.NET request end no response is read, so statusCode
                            // stays -1. The exit event below also passes 0 in its first start-time
                            // slot, where the other exit path passes startTime.
                            if (methodName.StartsWith("System.Web.HttpRuntime.FinishRequest("))
                            {
                                int statusCode = -1;

                                try
                                {
                                    if (httpReqRespFlagSlot != null)
                                    {
                                        // The flag is read from the named slot "httpReqRespFlag"
                                        // and unboxed to int. If nothing was stored there,
                                        // unboxing null throws, and the catch logs the message
                                        // together with the current stack trace. The flag is reset
                                        // to 0 only when it reads 1.
                                        int isNDEnabled = (int)System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot("httpReqRespFlag"));
                                        if (isNDEnabled == 1)
                                        {
                                            Thread.SetData(httpReqRespFlagSlot, 0);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {


                                    int lineNoEx = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                                    Log(0, "Exception in httpReqRespFlagSlot: " + ex.Message + "-----line no" + lineNoEx.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");

                                    string stacktrace = Environment.StackTrace;
                                    Log(0, "MgdEnteredFunction64-StackTrace:\n" + stacktrace, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                }

                                int injectError = 0;
                                // The exit event is sent first. On the normal path the flow is
                                // then ended. A fault ends and frees the flow before throwing
                                // instead.
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(
                                                                    tlsData,
                                                                     functionId,
                                                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                     "",
                                                                     statusCode,
                                                                     0,
                                                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                     EXCLUDE_BT,
                                                                     null,
                                                                     null,
                                                                     startTime,
                                                                     backendName,
                                                                     ref injectError,
                                                                     0,
                                                                     0
                                                                     );

                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(
    tlsData,
                                            functionId,
                                        (int)StageInfo.STAGE_ERROR,
                                        "",
                                        StatusCodes.Status503ServiceUnavailable,
                                         0,
                                        (ulong)Thread.CurrentThread.ManagedThreadId,
                                        EXCLUDE_BT,
                                        null,
                                        null,
                                        startTime,
                                        0,
                                        0

                                );

                                    IntPtr rcEndFp = NativeMethodsWrapper.endFP_Bridge(
            tlsData,
                                 functionId,
                                  statusCode,
                                  startTime
                                 );

                                    NativeMethodsWrapper.freeTLSData(tlsData);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");

                                }
                                IntPtr nd = rc;
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);


                                bool isEnd_MED = true;



                                // The flow is ended here unconditionally, unlike DisposeContext,
                                // which ends it only while its marker item is present. strspan is
                                // overwritten with the endFP_Bridge result.
                                IntPtr ndEndFp = NativeMethodsWrapper.endFP_Bridge(
            tlsData,
                                 functionId,
                                  statusCode,
                                  startTime
                                 );
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ndEndFp);




                                break;
                            }
                            break;

                        case (int)callouts.HTTP_CALLOUT:
                            // Outbound HTTP with no flow is not reported. The current stack is
                            // sent through SendStackTraceData instead, and it is also logged when
                            // that call returns true.
                            if (tlsData == IntPtr.Zero)
                            {
                                string stacktrace = Environment.StackTrace;
                                if (NativeMethodsWrapper.SendStackTraceData(stacktrace))
                                {
                                    Log(MSG_ERROR, "StackTrace dumped:\n" + stacktrace, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                }
                                break;
                            }
                            else
                            {
                                // Getting the type of request or url class instances 
                                Type type = args0.GetType();

                                if (type == null)
                                {
                                    Log(MSG_ERROR, "Type of args[0] returned as null so breaking.", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }
                                // Client types are recognized by an ordinal suffix match on the
                                // full name. A type whose full name ends in any other way, a
                                // renamed subclass included, goes to the HttpWebRequest path,
                                // which matches only HttpWebRequest method names.
                                bool isHttpClient = false;
                                if (type.FullName.EndsWith("System.Net.Http.HttpClient", StringComparison.Ordinal) ||
                                    type.FullName.EndsWith("System.Net.Http.HttpClientHandler", StringComparison.Ordinal) ||
                                     type.FullName.EndsWith("System.Net.Http.SocketsHttpHandler", StringComparison.Ordinal))
                                {
                                    isHttpClient = true;
                                }

                                if (isHttpClient)
                                {
                                    if (methodName.StartsWith("System.Net.Http.HttpClient.SendAsync(") ||
                                    methodName.StartsWith("System.Net.Http.HttpClientHandler.SendAsync(") ||
                                    methodName.StartsWith("System.Net.Http.HttpClient.GetAsync(") ||
                                    methodName.StartsWith("System.Net.Http.SocketsHttpHandler.SendAsync(")
                                    )
                                    {

                                        // For these methods args1 is cast directly to
                                        // HttpRequestMessage. An argument of another type throws
                                        // InvalidCastException into the outer catch, while a null
                                        // one is logged and skipped.
                                        HttpRequestMessage request = (HttpRequestMessage)args1;

                                        if (request == null)
                                        {
                                            Log(0, "Enter:HttpRequestMessage passed null", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                            break;
                                        }

                                        int configBackendName = get_configBackendName();
                                        // Only HttpClient.SendAsync passes the client itself, cast
                                        // from args0, to the backend-name lookup. The handler
                                        // methods and GetAsync use the request alone.
                                        if (methodName.StartsWith("System.Net.Http.HttpClient.SendAsync("))
                                        {
                                            backendName = getBackendNameForHttpClient((System.Net.Http.HttpClient)args0, request, configBackendName);
                                        }
                                        else
                                        {
                                            backendName = getBackendNameForHttpClientHandler(request, configBackendName);
                                        }


                                        // The Contains test stops a second stamp when one message
                                        // passes through both HttpClient.SendAsync and a handler's
                                        // SendAsync. A zero header pointer is logged at debug
                                        // level, and the request then goes out without the header.
                                        if (!request.Headers.Contains("QualatraNDFPInstance"))
                                        {
                                            IntPtr intPtrHeader = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref sequence_number);
                                            if (intPtrHeader == IntPtr.Zero)
                                            {
                                                Log(MSG_DEBUG, "getCallOutInfoHeader returned null for method: " + methodName, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                            }
                                            else
                                            {
                                                String headerStr = Marshal.PtrToStringAnsi(intPtrHeader);
                                                if (!string.IsNullOrEmpty(headerStr))
                                                {
                                                    request.Headers.Add("QualatraNDFPInstance", headerStr);
                                                }
                                            }
                                        }

                                        // The outbound entry reports status 200 and passes
                                        // FLOW_IS_INSTRUMENTED in the slot where the inbound
                                        // branches pass 0. The fault path also uses
                                        // FLOW_IS_INSTRUMENTED in place of EXCLUDE_BT.
                                        int injectErrorHttpClient = 0;
                                        IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                              functionId,
                                                                              (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                              "",
                                                                              StatusCodes.Status200OK, // (HTTP_STATUS_OK)
                                                                              startTime,
                                                                              (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                              EXCLUDE_BT,
                                                                              null,
                                                                              null,
                                                                              startTime,
                                                                              backendName,
                                                                              ref injectErrorHttpClient,
                                                                              FLOW_IS_INSTRUMENTED,
                                                                              0

                                                                              );

                                        // Check if error injection is enabled for this HTTP client flow
                                        if (injectErrorHttpClient != 0)
                                        {
                                            // Send error event to record the injected error
                                            NativeMethodsWrapper.SendToNDC_BridgeCore(
                                                tlsData,
                                                functionId,
                                                (int)StageInfo.STAGE_ERROR,         // Stage error for recording
                                                backendName,                    // Backend name for reporting
                                                StatusCodes.Status503ServiceUnavailable,   // 503 Service Unavailable status
                                                0,                          // No start time
                                                (ulong)Thread.CurrentThread.ManagedThreadId,
                                                FLOW_IS_INSTRUMENTED,
                                                null,
                                                null,
                                                startTime,
                                                0,                            // No sequence number
                                                0
                                            );

                                            throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                        }

                                        strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);

                                    }
                                }
                                else
                                {

                                    // The HttpWebRequest response path is reached when the
                                    // instance is not one of the three client types. Its steps
                                    // mirror the GetRequestStream branch: get the backend, stamp
                                    // the header if it is missing, then send the entry event.
                                    if (methodName.StartsWith("System.Net.HttpWebRequest.GetResponse(") ||
                                       methodName.StartsWith("System.Net.HttpWebRequest.BeginGetResponse("))
                                    {

                                        if (tlsData == IntPtr.Zero)
                                        {
                                            break;
                                        }


                                        HttpWebRequest request = (HttpWebRequest)args0;
                                        if (request == null)
                                        {
                                            break;
                                        }

                                        int configBackendName = get_configBackendName();
                                        backendName = getBackendName(request, configBackendName);




                                        if (string.IsNullOrEmpty(request.Headers.Get("QualatraNDFPInstance")))
                                        {
                                            IntPtr intPtrHeader = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref sequence_number);
                                            if (intPtrHeader == IntPtr.Zero)
                                            {
                                                Log(MSG_DEBUG, "getCallOutInfoHeader returned null for method: " + methodName, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                            }
                                            else
                                            {
                                                String headerStr = Marshal.PtrToStringAnsi(intPtrHeader);
                                                if (!String.IsNullOrEmpty(headerStr))
                                                {
                                                    request.Headers.Add("QualatraNDFPInstance", headerStr);
                                                }
                                            }
                                        }

                                        int injectErrorHttp11 = 0;
                                        IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                              functionId,
                                                                              (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                              "",
                                                                              StatusCodes.Status200OK, // (HTTP_STATUS_OK)
                                                                              startTime,
                                                                              (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                              EXCLUDE_BT,
                                                                              null,
                                                                              null,
                                                                              startTime,
                                                                              backendName,
                                                                              ref injectErrorHttp11,
                                                                              FLOW_IS_INSTRUMENTED,
                                                                             0);

                                        // Here strspan is set and logged before the fault test, so
                                        // it changes even when the call goes on to throw.
                                        strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                        Log(0, "Before calling grtpropogationheader function --strspan sendtondc " + strspan, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");

                                        if (injectErrorHttp11 != 0)
                                        {
                                            NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                 functionId,
                                                                 (int)StageInfo.STAGE_ERROR,
                                                                 backendName,
                                                                 StatusCodes.Status503ServiceUnavailable,
                                                                 0,
                                                                 (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                 FLOW_IS_INSTRUMENTED,
                                                                 null,
                                                                 null,
                                                                 startTime,
                                                                 0,
                                                                 0);

                                            throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                        }

                                        // getpropogationheader runs after the entry event and
                                        // receives the request object and the flow handle. The
                                        // fault path throws before reaching it.
                                        getpropogationheader(args0, tlsData);
                                        break;
                                    }
                                }

                            }

                            break;
                        case (int)callouts.REDIS:
                            {
                                // Redis commands. This case does not test tlsData, so the events
                                // carry whatever handle the thread holds, zero included.
                                if (args0 == null)
                                {
                                    Log(MSG_ERROR, "args0(instnace) is null; skip this callout.", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                // backendName is derived from the instance before args1 is
                                // checked, so the caller receives it even when the callout is
                                // skipped.
                                backendName = getBackendNameRedis(args0);

                                if (args1 == null)
                                {
                                    Log(MSG_ERROR, "args1(StackExchange.Redis.Message) is null; skip this callout.", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                Type messageType = args1.GetType();
                                if (messageType == null)
                                {
                                    Log(MSG_ERROR, "args1(StackExchange.Redis.Message) type is null; skip this callout.", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                // The command is read from a public instance property named
                                // Command on the message object. Its ToString text goes in the URL
                                // slot of the entry event, and a null value sends null.
                                PropertyInfo cmdProp = messageType.GetProperty("Command", BindingFlags.Instance | BindingFlags.Public);
                                if (cmdProp == null)
                                {
                                    Log(MSG_ERROR, "cmdProp is null; skip this callout.", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    break;
                                }

                                // Fetching the command name
                                object cmdValue = cmdProp?.GetValue(args1);
                                // The instance's hash code goes in the last slot of the entry
                                // event and in the matching slot of the error event. These are the
                                // same slots the database branches fill with the command's hash
                                // code.
                                var cmdObject = args0.GetHashCode();
                                int injectError = 0;

                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                                       functionId,
                                                                                       (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                                       cmdValue?.ToString(),
                                                                                       -1,
                                                                                       startTime,
                                                                                       (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                                       EXCLUDE_BT,
                                                                                       null,
                                                                                       null,
                                                                                       startTime,
                                                                                       backendName,
                                                                                       ref injectError,
                                                                                       FLOW_IS_INSTRUMENTED,
                                                                                       cmdObject
                                                                                       );

                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         backendName,
                                                                         StatusCodes.Status503ServiceUnavailable,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         cmdObject,
                                                                         0);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                // The pointer returned by the entry event is not copied into
                                // strspan in this case.
                                break;
                            }

                        case (int)callouts.MSSQL_CALLOUT:
                            {

                                // SQL Server commands. With no flow only a stack dump is
                                // attempted. Otherwise the listed methods are reported, and any
                                // other name drops through to the break.
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stacktrace = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stacktrace))
                                    {
                                        Log(MSG_ERROR, "StackTrace dumped:\n" + stacktrace, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                }
                                else if (methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader(") ||
                                        methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader(") ||
                                        methodName.StartsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery(") ||
                                        methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteNonQueryAsync(") ||
                                        methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReaderAsync(") ||
                                        methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.InternalExecuteReaderAsync(") ||
                                        methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteScalarAsync(") ||
                                        methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteXmlReaderAsync(")
                                        )
                                {

                                    // args0 is the command instance, and a null args0 throws
                                    // NullReferenceException at GetType into the outer catch. Its
                                    // hash code, dbObject, goes in the last slot of both events.
                                    Type type = args0.GetType();
                                    var dbObject = args0.GetHashCode();
                                    if (type == null)
                                    {
                                        Log(MSG_ERROR, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                        break;
                                    }

                                    // CommandText is read by reflection, so any command type with
                                    // that property works. Because query is a ref parameter, the
                                    // caller receives the text, shortened as below when it is
                                    // long.
                                    backendName = getBackendNameCommandInstance(args0);
                                    query = (string)type.GetProperty("CommandText")
                                    .GetValue(args0, null);
                                    String queryParameter = null;
                                    // Parameter extraction is best effort. A failure is logged
                                    // with the line of its first frame, and the event is still
                                    // sent with a null parameter string.
                                    try
                                    {
                                        queryParameter = GetParameterValueForSql(args0);
                                    }
                                    catch (Exception ex)
                                    {
                                        int lineNoEx = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                                        Log(MSG_ERROR, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNoEx.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                    // Query text longer than 2048 characters is cut to its first
                                    // 2048, and the caller receives that shortened text through
                                    // the ref. A 5000-character statement arrives as characters 0
                                    // through 2047. Null or empty text passes through unchanged.
                                    if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                                    {
                                        query = query.Substring(0, 2048);
                                    }
                                    int injectError = 0;
                                    // The SQL text travels in the URL slot, the parameter string
                                    // in the slot just before the second start time, and dbObject
                                    // in the last slot.
                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                                             functionId,
                                                                                             (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                                             query,
                                                                                             -1,
                                                                                             startTime,
                                                                                             (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                                             EXCLUDE_BT,
                                                                                             null,
                                                                                             queryParameter,
                                                                                             startTime,
                                                                                             backendName,
                                                                                             ref injectError,
                                                                                             FLOW_IS_INSTRUMENTED,
                                                                                             dbObject
                                                                                             );

                                    if (injectError != 0)
                                    {
                                        NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                             functionId,
                                                                             (int)StageInfo.STAGE_ERROR,
                                                                             backendName,
                                                                             StatusCodes.Status503ServiceUnavailable,
                                                                             0,
                                                                             (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                             FLOW_IS_INSTRUMENTED,
                                                                             null,
                                                                             null,
                                                                             startTime,
                                                                             dbObject,
                                                                             0);

                                        throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                    }


                                    strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                }
                                break;
                            }
                        case (int)callouts.MYSQL_CALLOUT:
                            {
                                // MySQL commands from either driver follow the SQL Server steps:
                                // stack dump without a flow, then backend, text, parameters,
                                // truncation and the fault-checked event.
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stacktrace = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stacktrace))
                                    {
                                        Log(MSG_ERROR, "StackTrace dumped:\n" + stacktrace, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                }
                                else if (methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteReader(") ||
                                        methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteNonQueryAsync(") ||
                                        methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteScalarAsync(") ||
                                        methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteReaderAsync(") ||
                                        methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteDbDataReaderAsync(") ||
                                        methodName.StartsWith("MySql.Data.MySqlClient.MySqlCommand.ExecuteReaderAsync(") ||
                                        methodName.StartsWith("MySql.Data.MySqlClient.MySqlCommand.ExecuteNonQueryAsync(")
                                        )
                                {

                                    Type type = args0.GetType();
                                    if (type == null)
                                    {
                                        Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                        // Returning here leaves the method just as a break would,
                                        // since nothing follows the switch inside the try.
                                        return;
                                    }

                                    backendName = getBackendNameCommandInstance(args0);
                                    query = (string)type.GetProperty("CommandText")
                                    .GetValue(args0, null);
                                    String queryParameter = null;
                                    try
                                    {
                                        queryParameter = GetParameterValueForSql(args0);
                                    }
                                    catch (Exception ex)
                                    {
                                        int lineNoEx = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                                        Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNoEx.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                    if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                                    {
                                        query = query.Substring(0, 2048);
                                    }
                                    int injectError = 0;

                                    var dbObject = args0.GetHashCode();
                                    // Before the event, the command object and the type code 8 are
                                    // stored on threadLocalData.Value.
                                    threadLocalData.Value.responseObject = args0;
                                    threadLocalData.Value.responseType = 8;
                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                     functionId,
                                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                     query,
                                                     -1,
                                                     startTime,
                                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                                     EXCLUDE_BT,
                                                     null,
                                                     queryParameter,
                                                     startTime,
                                                     backendName,
                                                     ref injectError,
                                                     FLOW_IS_INSTRUMENTED,
                                                     dbObject
                                                     );



                                    // Unlike the SQL Server case, this case does not copy the
                                    // returned pointer into strspan.
                                    if (injectError != 0)
                                    {
                                        NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                            functionId,
                                                                            (int)StageInfo.STAGE_ERROR,
                                                                            backendName,
                                                                            StatusCodes.Status503ServiceUnavailable,
                                                                            0,
                                                                            (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                            FLOW_IS_INSTRUMENTED,
                                                                            null,
                                                                            null,
                                                                            startTime,
                                                                            dbObject,
                                                                            0);

                                        throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                    }

                                }
                                break;
                            }
                        case (int)callouts.PG:
                            {

                                // Npgsql commands take the same steps as the MySQL case, but with
                                // no tlsData test and no stack dump. A zero handle is passed to
                                // the native calls as it is.
                                if (methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteReader(") ||
                                        methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteNonQueryAsync(") ||
                                        methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteScalarAsync(") ||
                                        methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteDbDataReaderAsync(") ||
                                        methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteReaderAsync(")
                                        )
                                {

                                    Type type = args0.GetType();
                                    if (type == null)
                                    {
                                        Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                        return;
                                    }

                                    backendName = getBackendNameCommandInstance(args0);
                                    query = (string)type.GetProperty("CommandText")
                                    .GetValue(args0, null);
                                    String queryParameter = null;
                                    try
                                    {
                                        queryParameter = GetParameterValueForSql(args0);
                                    }
                                    catch (Exception ex)
                                    {
                                        int lineNoEx = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                                        Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNoEx.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                    if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                                    {
                                        query = query.Substring(0, 2048);
                                    }
                                    int injectError = 0;

                                    var dbObject = args0.GetHashCode();
                                    threadLocalData.Value.responseObject = args0;
                                    threadLocalData.Value.responseType = 8;
                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                     functionId,
                                                     (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                     query,
                                                     -1,
                                                     startTime,
                                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                                     EXCLUDE_BT,
                                                     null,
                                                     queryParameter,
                                                     startTime,
                                                     backendName,
                                                     ref injectError,
                                                     FLOW_IS_INSTRUMENTED,
                                                     dbObject
                                                     );



                                    if (injectError != 0)
                                    {
                                        NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                            functionId,
                                                                            (int)StageInfo.STAGE_ERROR,
                                                                            backendName,
                                                                            StatusCodes.Status503ServiceUnavailable,
                                                                            0,
                                                                            (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                            FLOW_IS_INSTRUMENTED,
                                                                            null,
                                                                            null,
                                                                            startTime,
                                                                            dbObject,
                                                                            0);

                                        throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                    }

                                }
                                break;
                            }
                        case (int)callouts.MONGO_DB:
                            {
                                // MongoDB work goes to the singleton Instance of its callout
                                // class. Init first loads it with this call's handle, ids and
                                // times plus fixed defaults, and beginCallout then reads the
                                // arguments. backendName and query are passed to beginCallout by
                                // reference, so it can set them for the caller. The two calls must
                                // stay in this order so beginCallout works on this call's state.
                                QualatraCalloutMongo qualatraCalloutMongo = QualatraCalloutMongo.Instance;
                                // reset the state
                                qualatraCalloutMongo.Init(tlsData, functionId, 0, null, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, EXCLUDE_BT, null, null, startTime, 0);
                                qualatraCalloutMongo.beginCallout(
                                                            args0,
                                                            args1,
                                                            args2,
                                                            args3,
                                                            args4,
                                                            methodName,
                                                            ref backendName,
                                                            ref query);
                                break;

                            }
                        case (int)callouts.COSMOS_DB:
                            {
                                // Cosmos DB uses the same two-step pattern with its own singleton:
                                // Init with this call's state, then beginCallout with the
                                // arguments and the two ref results.
                                QualatraCalloutCosmos qualatraCalloutCosmos = QualatraCalloutCosmos.Instance;
                                // reset the state
                                qualatraCalloutCosmos.Init(tlsData, functionId, 0, null, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, EXCLUDE_BT, null, null, startTime, 0);
                                qualatraCalloutCosmos.beginCallout(
                                                            args0,
                                                            args1,
                                                            args2,
                                                            args3,
                                                            args4,
                                                            methodName,
                                                            ref backendName,
                                                            ref query);
                                break;

                            }
                        case (int)callouts.ORACLE:
                            {

                                // Oracle commands. With no flow only a stack dump is attempted.
                                // Two driver families are then handled in different ways.
                                if (tlsData == IntPtr.Zero)
                                {
                                    string stacktrace = Environment.StackTrace;
                                    if (NativeMethodsWrapper.SendStackTraceData(stacktrace))
                                    {
                                        Log(MSG_ERROR, "StackTrace dumped:\n" + stacktrace, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                }
                                else if (methodName.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteReader(") ||
                                        methodName.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal("))
                                {

                                    Type type = args0.GetType();
                                    if (type == null)
                                    {
                                        Log(0, "Enter:OracleConnection instance is passed null for [" + methodName + "]", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                        break;
                                    }

                                    backendName = getBackendNameCommandInstance(args0);
                                    query = (string)type.GetProperty("CommandText")
                                    .GetValue(args0, null);

                                    if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                                    {
                                        query = query.Substring(0, 2048);
                                    }

                                    // The System.Data.OracleClient path calls SendToNDC_BridgeCore
                                    // directly. No fault flag comes back and no parameter string
                                    // is sent. backendName reaches only the caller's ref, because
                                    // this call has no backend-name argument.
                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                         query,
                                                                         -1,
                                                                         startTime,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         EXCLUDE_BT,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         args0.GetHashCode(),
                                                                         0
                                                                       );

                                    strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);

                                }
                                else if (methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader(") ||
                                    methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery(") ||
                                    methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReaderInternal(") ||
                                    methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQueryAsync(") ||
                                     methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReaderAsync(") ||
                                    methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteScalarAsync(") ||
                                    methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteXmlReaderAsync("))
                                {

                                    Type type = args0.GetType();
                                    if (type == null)
                                    {
                                        Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                        break;
                                    }

                                    backendName = getBackendNameCommandInstance(args0);
                                    query = (string)type.GetProperty("CommandText")
                                    .GetValue(args0, null);
                                    String queryParameter = null;
                                    try
                                    {
                                        // The managed Oracle driver uses
                                        // GetParameterValueForOracle. Failures there are logged,
                                        // and the event still goes out with a null parameter
                                        // string.
                                        queryParameter = GetParameterValueForOracle(args0);
                                    }
                                    catch (Exception ex)
                                    {
                                        int lineNoEx = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                                        Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNoEx.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                                    }

                                    if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                                    {
                                        query = query.Substring(0, 2048);
                                    }
                                    int injectError = 0;
                                    // The managed driver gets the full fault-checked event. The
                                    // command's hash code is recomputed from args0 for each of the
                                    // two events.
                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                         query,
                                                                         -1,
                                                                         startTime,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         EXCLUDE_BT,
                                                                         null,
                                                                         queryParameter,
                                                                         startTime,
                                                                         backendName,
                                                                         ref injectError,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         args0.GetHashCode()
                                                                         );
                                    if (injectError != 0)
                                    {
                                        NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                             functionId,
                                                                             (int)StageInfo.STAGE_ERROR,
                                                                             backendName,
                                                                             StatusCodes.Status503ServiceUnavailable,
                                                                             0,
                                                                             (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                             FLOW_IS_INSTRUMENTED,
                                                                             null,
                                                                             null,
                                                                             startTime,
                                                                             args0.GetHashCode(),
                                                                             0);

                                        throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                    }


                                    strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);


                                }
                                break;
                            }
                        case (int)callouts.CUSTOM_LOG:
                            // Custom logger calls are handed to HandleCustomLog.HandleLogger
                            // together with the current handle, which may be IntPtr.Zero, and all
                            // five arguments. No event is sent from this case.
                            HandleCustomLog.HandleLogger(tlsData, methodName, args0, args1, args2, args3, args4);
                            break;
                        case (int)callouts.CUSTOM_ENTRY:
                            {
                                int injectError = 0;
                                // A custom entry point starts a new flow named after the method.
                                // The method's own entry is then reported inside that flow, with
                                // the method name in the URL slot.
                                NativeMethodsWrapper.startFP_BridgeCore(
                                                                null,
                                                                 methodName,
                                                                 "btStr",
                                                                 null,
                                                                 null,
                                                                 null,
                                                                 0,
                                                                 startTime,
                                                                 ref injectError
                                                                );
                                // The new flow's handle is fetched before the fault check, so the
                                // error event and endFP refer to the flow just started. Zero means
                                // the flow was not started and nothing more is reported.
                                tlsData = NativeMethodsWrapper.getTlsData_Bridge();
                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         methodName,
                                                                         -1,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         0,
                                                                         0);

                                    // On a start-time fault the new flow is ended with status 0
                                    // before the throw. The handle is not freed in this path.
                                    NativeMethodsWrapper.endFP_Bridge(
                                                            tlsData,
                                                             functionId,
                                                               0,
                                                              startTime
                                                             );

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                // The second fault flag belongs to the entry event. Its fault path
                                // sends the error event and throws without ending the flow.
                                int injectError_LogWriter_Write = 0;
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                    functionId,
                                                                    (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                    methodName,
                                                                    -1,
                                                                    startTime,
                                                                    (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                    EXCLUDE_BT,
                                                                    null,
                                                                    null,
                                                                    startTime,
                                                                    backendName,
                                                                    ref injectError_LogWriter_Write,
                                                                    0,
                                                                     0
                                                                    );
                                if (injectError_LogWriter_Write != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         "",
                                                                         StatusCodes.Status503ServiceUnavailable,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         0,
                                                                         0);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                IntPtr nd = rc;
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);
                                break;
                            }

                        case (int)callouts.AZURE_FUNCTION:
                            {
                                // Azure Functions invocations. The function's URL and name are
                                // taken from the arguments in a way that depends on the host
                                // method. A new flow named after the function is then started and
                                // its entry reported.
                                AzureFunctionContextData extractedFunctionData = null;
                                int injectError = 0;

                                if (methodName.StartsWith("Microsoft.Azure.Functions.Worker.FunctionsApplication.InvokeFunctionAsync("))
                                {
                                    // Isolated worker invocation: the data extracted from args1 is
                                    // stored in AzureContextStore, where the middleware and
                                    // invoker handlers later update it.
                                    extractedFunctionData = AzureIsolatedFullDetailsHandler.Extract(args1);
                                    AzureContextStore.Set(extractedFunctionData);
                                }

                                if (methodName.StartsWith("Microsoft.Azure.Functions.Worker.Extensions.Http.AspNetCore.FunctionsHttpProxyingMiddleware.AddHttpContextToFunctionContext("))
                                {
                                    // The HTTP proxying middleware adds request details through
                                    // its handler. The stored record is then read back, so the
                                    // record built at invocation is reported with those additions.
                                    AzureIsolatedHttpMiddlewareHandler.Handle(methodName, args1, args2);
                                    extractedFunctionData = AzureContextStore.Get(); // Grab updated data
                                }
                                // In the in-process host, ExecuteWithWatchersAsync extracts from
                                // all five arguments directly. FunctionInvoker`2.InvokeAsync
                                // instead lets its handler update the store and reads the store
                                // back. For any other name extractedFunctionData stays null.
                                if (methodName.StartsWith("Microsoft.Azure.WebJobs.Host.Executors.FunctionExecutor.ExecuteWithWatchersAsync("))
                                {
                                    extractedFunctionData = AzureInProcessWatcherHandler.Extract(args0, args1, args2, args3, args4);
                                }
                                else if (methodName.StartsWith("Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker`2.InvokeAsync("))
                                {
                                    AzureInProcessInvokerHandler.HandleEntry(methodName, args0, args1, args2);
                                    extractedFunctionData = AzureContextStore.Get(); // Grab updated data
                                }

                                int injectErrorFunc = 0;

                                // Missing data becomes empty strings. With no record both the URL
                                // and the function name are "", and the flow is started with an
                                // empty name.
                                string url_func = extractedFunctionData?.Url ?? String.Empty;
                                string functionName = extractedFunctionData?.FunctionName ?? String.Empty;

                                NativeMethodsWrapper.startFP_BridgeCore(
                                                                null,
                                                                 functionName,
                                                                 "btStr",
                                                                 null,
                                                                 null,
                                                                 null,
                                                                 0,
                                                                 startTime,
                                                                 ref injectError
                                                                );

                                tlsData = NativeMethodsWrapper.getTlsData_Bridge();

                                if (injectError != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         methodName,
                                                                         -1,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         0,
                                                                         0);

                                    NativeMethodsWrapper.endFP_Bridge(
                                                            tlsData,
                                                             functionId,
                                                               0,
                                                              startTime
                                                             );

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }


                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                // The function name goes in the backend-name slot of the entry
                                // event. The caller's backendName is not changed in this case.
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                    functionId,
                                                                    (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                    url_func,
                                                                    -1,
                                                                    startTime,
                                                                    (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                    EXCLUDE_BT,
                                                                    null,
                                                                    null,
                                                                    startTime,
                                                                    functionName,
                                                                    ref injectErrorFunc,
                                                                    0,
                                                                     0
                                                                    );
                                if (injectErrorFunc != 0)
                                {
                                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_ERROR,
                                                                         "",
                                                                         StatusCodes.Status503ServiceUnavailable,
                                                                         0,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         0,
                                                                         0);

                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                IntPtr nd = rc;
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);
                                break;
                            }

                        case (int)callouts.RABBITMQ_CALLOUT:
                            {
                                // RabbitMQ consume and publish. The backend name comes from
                                // args0's string form through getConnectionStringForMQ and is
                                // written to the caller's ref.
                                if (methodName.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume("))
                                {
                                    string connectionString = args0.ToString();
                                    backendName = getConnectionStringForMQ(connectionString);
                                    int injectErrorModelBaseBasicConsume = 0;
                                    // getCallOutInfoHeader receives sequence_number by reference
                                    // before the entry event, so any value it writes reaches the
                                    // caller. There is no tlsData test in this case.
                                    IntPtr intPtrHeader = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref sequence_number);

                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                         functionId,
                                                                         (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                         "",
                                                                         -1,
                                                                         startTime,
                                                                         (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                         EXCLUDE_BT,
                                                                         null,
                                                                         null,
                                                                         startTime,
                                                                         backendName,
                                                                         ref injectErrorModelBaseBasicConsume,
                                                                         FLOW_IS_INSTRUMENTED,
                                                                         0
                                                                         );

                                    if (injectErrorModelBaseBasicConsume != 0)
                                    {
                                        NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                             functionId,
                                                                             (int)StageInfo.STAGE_ERROR,
                                                                             backendName,
                                                                             StatusCodes.Status503ServiceUnavailable,
                                                                             0,
                                                                             (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                             FLOW_IS_INSTRUMENTED,
                                                                             null,
                                                                             null,
                                                                             startTime,
                                                                             0,
                                                                             0);

                                        throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                    }

                                    strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                }
                                else if (methodName.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish("))
                                {
                                    string connectionString = args0.ToString();
                                    backendName = getConnectionStringForMQ(connectionString);
                                    IntPtr intPtrHeader = NativeMethodsWrapper.getCallOutInfoHeader(tlsData, backendName, ref sequence_number);

                                    int injectErrorModelBaseBasicPublish = 0;
                                    IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(tlsData,
                                                                        functionId,
                                                                        (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                                        "",
                                                                        -1,
                                                                        startTime,
                                                                        (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                        EXCLUDE_BT,
                                                                        null,
                                                                        null,
                                                                        startTime,
                                                                        backendName,
                                                                        ref injectErrorModelBaseBasicPublish,
                                                                        FLOW_IS_INSTRUMENTED,
                                                                         0
                                                                        );


                                    if (injectErrorModelBaseBasicPublish != 0)
                                    {
                                        NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData,
                                                                           functionId,
                                                                           (int)StageInfo.STAGE_ERROR,
                                                                           backendName,
                                                                           StatusCodes.Status503ServiceUnavailable,
                                                                           0,
                                                                           (ulong)Thread.CurrentThread.ManagedThreadId,
                                                                           FLOW_IS_INSTRUMENTED,
                                                                           null,
                                                                           null,
                                                                           startTime,
                                                                           0,
                                                                           0);

                                        throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                    }

                                    strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rc);
                                }
                                break;
                            }
                        case (int)callouts.MOVENEXT_METHOD:
                            {
                                // Method re-entry inside a flow. With no handle nothing is sent.
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }
                                int depth = (int)HelperThreadLocal.getHelperDepth();
                                // When this thread's helper depth is zero or less, the handle is
                                // pushed back to the native side before the event. The depth is
                                // raised afterwards, so while it stays above zero later entries
                                // skip the push.
                                if (depth <= 0)
                                {
                                    NativeMethodsWrapper.setTlsData_Bridge(tlsData);
                                }
                                // This event goes through SendToNDC_BridgeCore, which returns no
                                // fault flag, so this case throws no HavocException.
                                IntPtr rc = NativeMethodsWrapper.SendToNDC_BridgeCore(
                                                            tlsData,
                                                             functionId,
                                                             (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                             "",
                                                             -1,
                                                             startTime,
                                                             (ulong)Thread.CurrentThread.ManagedThreadId,
                                                             EXCLUDE_BT,
                                                             null,
                                                             null,
                                                             startTime,
                                                             0,
                                                             0
                                                             );
                                IntPtr nd = rc;
                                strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);
                                HelperThreadLocal.incrementHelperDepth(methodName);
                                break;
                            }
                        default:
                            // Any other non-zero kind is reported as a plain entry event with an
                            // empty URL, but only when a flow exists.
                            if (tlsData == IntPtr.Zero)
                            {
                                break;
                            }
                            int injectErrorUnknown = 0;
                            IntPtr rcUnknown = NativeMethodsWrapper.SendToNDC_Bridge(
                                                             tlsData,
                                                              functionId,
                                                              (int)StageInfo.STAGE_INBOUND_PROCESS,
                                                              "",
                                                              -1,
                                                              startTime,
                                                              (ulong)Thread.CurrentThread.ManagedThreadId,
                                                              EXCLUDE_BT,
                                                              null,
                                                              null,
                                                              startTime,
                                                              backendName,
                                                               ref injectErrorUnknown,
                                                               0,
                                                               0);

                            if (injectErrorUnknown != 0)
                            {
                                NativeMethodsWrapper.SendToNDC_BridgeCore(
 tlsData,
                                         functionId,
                                     (int)StageInfo.STAGE_ERROR,
                                     "",
                                     StatusCodes.Status503ServiceUnavailable,
                                      0,
                                     (ulong)Thread.CurrentThread.ManagedThreadId,
                                     EXCLUDE_BT,
                                     null,
                                     null,
                                     startTime,
                                     0,
                                     0

                             );

                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");

                            }
                            strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(rcUnknown);
                            break;
                    }
                }
                else
                {
                    // This branch handles plain methods, not callouts. Without a flow, only
                    // Socket.InitializeSockets is noted, by logging the current stack trace, and
                    // other methods pass silently.
                    if (tlsData == IntPtr.Zero)
                    {
                        if (methodName.StartsWith("System.Net.Sockets.Socket.InitializeSockets("))
                        {
                            string stacktrace = Environment.StackTrace;
                            Log(MSG_ERROR, "StackTrace dumped:\n" + stacktrace, CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                        }
                    }
                    else
                    {
                        // With a flow, the handle's value is logged at error level, and a plain
                        // entry event is sent with a null backend name and an empty URL.
                        Log(MSG_ERROR, "HERE tlsdata:" + tlsData.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
                        int injectErrorMulticastDelegate = 0;
                        IntPtr rc = NativeMethodsWrapper.SendToNDC_Bridge(
             tlsData,
                             functionId,
                             (int)StageInfo.STAGE_INBOUND_PROCESS,
                             "",
                             -1,
                             startTime,
                             (ulong)Thread.CurrentThread.ManagedThreadId,
                             EXCLUDE_BT,
                             null,
                             null,
                             startTime,
                             null, ref injectErrorMulticastDelegate, 0,
                                 0
                             );

                        if (injectErrorMulticastDelegate != 0)
                        {
                            NativeMethodsWrapper.SendToNDC_BridgeCore(
tlsData,
                                    functionId,
                                (int)StageInfo.STAGE_ERROR,
                                "",
                                StatusCodes.Status503ServiceUnavailable,
                                 0,
                                (ulong)Thread.CurrentThread.ManagedThreadId,
                                EXCLUDE_BT,
                                null,
                                null,
                                startTime,
                                0,
                                0

                        );

                            throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");

                        }
                        IntPtr nd = rc;
                        strspan = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nd);
                    }

                }
            }
            catch (Exception ex)
            {
                // HavocException is the one exception this catch rethrows, so an injected fault
                // reaches the instrumented caller.
                if (ex is HavocException)
                {
                    throw ex;
                }
                // Any other exception is written to the console and the log, with the line of its
                // first stack frame, and is then dropped. The instrumented method therefore
                // continues as if the hook had returned.
                int lineNo = (new StackTrace(ex, true)).GetFrame(0).GetFileLineNumber();
                Console.WriteLine("Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNo.ToString());
                Log(0, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNo.ToString(), CURRENT_FILE, GetCurrLine(), "MgdEnteredFunction64");
            }
        }
    }
}
