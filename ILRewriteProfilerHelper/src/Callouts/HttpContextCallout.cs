/*
 * Wraps the non-public HttpContext.FinishPipelineRequest, which it calls through reflection.
 * Before that call it may record request and response headers, depending on native flags and a
 * thread-local slot. It also sends a begin event carrying the response status code and, when the
 * context's Items hold ND_ORIG_REQUEST, calls endFP_Bridge once. After the real method returns it
 * sends an end event with the elapsed milliseconds. Unlike the HttpClient wrappers this method is
 * synchronous, so every step runs on the calling thread and the TLS data can be fetched again for
 * the end event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Web;

using ILRewriteProfilerHelper;




namespace Callouts
{
    public static class HttpContextCallout
    {
        private const string CalloutName = "HttpContext";

        /// <summary>
        /// Exceptions before and after the real call are logged and swallowed. An exception from
        /// the reflected call itself reaches the caller wrapped in TargetInvocationException, and
        /// no end event is sent.
        /// </summary>
        public static void FinishPipelineRequest(Object httpContext, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_IMP, "Inside wrapper for FinishPipelineRequest.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpContextCallout.cs", 29, "FinishPipelineRequest");
            // This cast is outside every try, so a non-HttpContext argument throws
            // InvalidCastException straight to the caller before anything runs. A null argument
            // passes the cast and is handled by the instance check further down.
            HttpContext instance = (HttpContext)httpContext;
            UInt64 finfoPtr = 0;
            Int64 startTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime curTime;
            long callOut = 0;
            try
            {
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                
                if (callOut != 0)
                {
                  // Stays -1 when Response is null. The value is passed as the return code of the
                  // begin event and to endFP_Bridge.
                  int respStatusCode = -1;
                  if(instance.Response != null)
                  {
                     respStatusCode = instance.Response.StatusCode;
                  }

                  LocalDataStoreSlot cbHttpReqRespFlagSlot = HelperThreadLocal.httpReqRespFlagSlot;
                  try
                  {
                    // Headers are captured only when at least one native capture flag is 1 and
                    // this thread's slot holds 1. The slot is then reset to 0, so headers are
                    // captured once until the slot is set to 1 again.
                    if((1 == NativeMethods.getHttpReqCaptureFlag() || 1 == NativeMethods.getHttpRespCaptureFlag())){
                      // If the slot holds no value, unboxing null to int throws. The inner catch
                      // logs it, and the begin event is still sent.
                      if(cbHttpReqRespFlagSlot != null && (int)Thread.GetData(cbHttpReqRespFlagSlot) == 1)
                      {
                        if(1 == NativeMethods.getHttpReqCaptureFlag())
                        {
                          NativeMethods.CaptureHttpReqRespHeaders(tlsData, instance.Request.Headers.ToString(), "req", (int)cbHdrType.HTTP_ALL); 
                        }
                        if(1 == NativeMethods.getHttpRespCaptureFlag())
                        {
                          NativeMethods.CaptureHttpReqRespHeaders(tlsData, instance.Response.Headers.ToString(), "resp", (int)cbHdrType.HTTP_ALL); 
                        }
                        Thread.SetData(cbHttpReqRespFlagSlot, 0);
                      }
                    }
                  }
                  catch (Exception exception)
                  {
                     int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                     NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in httpReqRespFlagSlot: " + exception.Message + "-----line no" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpContextCallout.cs", 89, "FinishPipelineRequest");
                  }
                  // The begin timestamp is taken after header capture, so capture time is not part
                  // of the elapsed time.
                  startTime = ((DateTime.UtcNow).Ticks - baseTime.Ticks) / 10000;
                  int dummy = 0;
                  NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_BEGIN, "", respStatusCode, startTime, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref dummy, 0, 0);

                  // Removing the key before calling endFP_Bridge means a later pass over the same
                  // context finds no key and does not call it again. currentTime is an absolute
                  // millisecond timestamp, not an elapsed time.
                  if(instance.Items != null && instance.Items.Contains("ND_ORIG_REQUEST"))
                  {            
                    instance.Items.Remove("ND_ORIG_REQUEST");
                    DateTime curDateTime = new DateTime(1970, 1, 1, 0, 0, 0);
                    long currentTime = ((DateTime.UtcNow).Ticks - curDateTime.Ticks) / 10000;
                    NativeMethods.endFP_Bridge(tlsData, finfoPtr, respStatusCode, currentTime);
                  }
                }
            }
            catch (Exception exception)
            {
               if (NativeMethods.getLogLevel() >= (int)DebugMsgLevel.DEBUG_MSG_ERROR)
               {
                   int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                   NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "-----line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpContextCallout.cs", 118, "FinishPipelineRequest");
               }

            }
            if (instance != null)
            {
                // Looks up a non-public instance method of that name on the runtime type and calls
                // it with no arguments. If none is found, only a log line is written and the end
                // event below is still sent.
                MethodInfo httpMethod = instance.GetType().GetMethod("FinishPipelineRequest", BindingFlags.NonPublic | BindingFlags.Instance);
                if (httpMethod != null)
                {
                    httpMethod.Invoke(instance, new Object[] { });
                }
                else
                {
                    NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Invoked Method for FinishPipelineRequest is null.", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpContextCallout.cs", 136, "FinishPipelineRequest");
                }
            }
            else
            {
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "No instance of HttpRuntime found inside wrapper of FinishPipelineRequest", "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpContextCallout.cs", 142, "FinishPipelineRequest");
            }
            
            try
            {
                curTime = DateTime.UtcNow;
                // Elapsed milliseconds across the real call. When callOut was 0, startTime is 0
                // and this value would be absolute, but the check below returns before it is sent.
                long respTime = ((curTime.Ticks - baseTime.Ticks) / 10000) - startTime;
                IntPtr tlsData = HelperThreadLocal.getTlsData();
                // Without TLS data there is nothing to attach the end event to, and without a
                // begin event (callOut 0) there is nothing to end.
                if (tlsData == IntPtr.Zero || callOut == 0)
                {
                    return;
                }
                int dummy = 0;
                // Unlike the begin event, this passes INVALID_RET_CODE as the return code and
                // passes startTime in the slot where the begin event passes 0.
                NativeMethods.SendToNDC_Bridge(tlsData, finfoPtr, (int)cbHdrType.CALLOUT_END, "", Constant.INVALID_RET_CODE, respTime, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, null, ref dummy, 0, 0);
            }
            catch (Exception exception)
            {
                int line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)DebugMsgLevel.DEBUG_MSG_INFO, "Exception in : " + exception.Message + "------line no=" + line, "C:\\Users\\devuser\\Desktop\\core\\netdiagnosticsagent\\dotnetagent\\agent\\ProfilerHelperSrc\\HttpContextCallout.cs", 174, "FinishPipelineRequest");
            }
        }
    }
}
