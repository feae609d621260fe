/*
 * Wraps the ASP.NET integrated-pipeline notification call so that each pipeline stage is reported
 * to native code as a timed pair of events through SendToNDC_Bridge. It first asks native code
 * whether the function id is a callout and fetches the thread's TLS data. For a callout it builds
 * that data from the raw URL and the correlation header, strips the helper headers and raises the
 * helper depth. It then calls the framework's non-public static ProcessRequestNotification by
 * reflection, returns that status as an int, and in between sends an exit event with the stage
 * name and status code, lowers the depth and may free the TLS data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Diagnostics;

namespace Callouts
{
    public static class HttpRuntimeCallout
    {
        private const String CalloutName = "HttpRuntime";
        /// <summary>
        /// functionInfo is the function id for every native call; opCode and mdToken are not read.
        /// The entry and exit parts share functionId, isCallout and startTicks, so the exit data
        /// depends on how far the entry part got.
        /// </summary>
        public static int ProcessRequestNotification(Object IIS7WorkerRequest, Object HttpContext, int opCode, int mdToken, int functionInfo)
        {
            ILRewriteProfilerHelper.NativeHelperBase.Log(2, "Inside wrapper for ProcessRequestNotification.");

            // A null context passes this cast; in the entry block it makes the header reads throw,
            // and the catch below logs that.
            HttpContext context = (System.Web.HttpContext)HttpContext;
            long isCallout = 0;
            UInt64 functionId = 0x00;
            long startTicks = 0;
            // Timestamps are whole milliseconds since this Unix epoch, measured against UtcNow.
            DateTime utStartTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                functionId = (UInt64)functionInfo;
                isCallout = ILRewriteProfilerHelper.NativeMethods.isCallOut(functionId);
                
                // Only the non-callout path uses this value; the callout path replaces it with TLS
                // data built from the request.
                IntPtr tlsData = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData();
                if (isCallout != 0)
                {
                    String url = "UnknownUrl";
                    String NDFPInstance = null;
                   
                    url = context.Request.RawUrl.ToString();
                    NDFPInstance = context.Request.Headers.Get(ILRewriteProfilerHelper.NativeHelperBase.NDFPINSTANCE_HEADER); // this is where you get Req Header

                    ILRewriteProfilerHelper.NativeHelperBase.Log(4, "context.Request.Headers.Get(" + ILRewriteProfilerHelper.NativeHelperBase.NDFPINSTANCE_HEADER + "): [" + NDFPInstance + "]");

                    int isTlsIdFromHeader = 0; // for http runtime , it Always will be 0
                    // Finds or builds the per-request TLS data from the context, the correlation
                    // header value (null when the header is absent), the URL and the worker
                    // request.
                    tlsData = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData(context, NDFPInstance, url, IIS7WorkerRequest, out isTlsIdFromHeader);

                    if (tlsData == IntPtr.Zero)
                    {
                        ILRewriteProfilerHelper.NativeHelperBase.Log(2, " tlsData: [ pointer null ] for the request in method: ProcessRequestNotificationPrivate");
                    }
                    else
                    {
                        // Once TLS data exists, the correlation and callout-done headers are
                        // removed from the incoming request, so later readers of this request's
                        // headers no longer find them.
                        if (!String.IsNullOrEmpty(context.Request.Headers.Get(ILRewriteProfilerHelper.NativeHelperBase.NDFPINSTANCE_HEADER)))
                        {
                            context.Request.Headers.Remove(ILRewriteProfilerHelper.NativeHelperBase.NDFPINSTANCE_HEADER);
                            ILRewriteProfilerHelper.NativeHelperBase.Log(3, "context.Request.Headers.Remove(" + ILRewriteProfilerHelper.NativeHelperBase.NDFPINSTANCE_HEADER + ")");
                        }

                        if (!String.IsNullOrEmpty(context.Request.Headers.Get(ILRewriteProfilerHelper.NativeHelperBase.CALLOUTDONE_HEADER)))
                        {
                            context.Request.Headers.Remove(ILRewriteProfilerHelper.NativeHelperBase.CALLOUTDONE_HEADER);
                            ILRewriteProfilerHelper.NativeHelperBase.Log(2, "context.Request.Headers.Remove(" + ILRewriteProfilerHelper.NativeHelperBase.CALLOUTDONE_HEADER + ")");
                        }
                        
                        // Entry time in milliseconds, e.g. 90,000,000 ticks after the epoch
                        // divided by 10,000 gives 9,000; the exit part subtracts this value to get
                        // the duration.
                        startTicks = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond;

                        int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerpint
                        // Entry event: opcode 0, the URL, status -1 and no stage name.
                        ILRewriteProfilerHelper.NativeMethods.SendToNDC_Bridge(tlsData, functionId, 0, url, -1, startTicks, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, out retEncFp, 0, 0);
                        // Paired with reduceHelperDepth in the exit part, which frees TLS data
                        // only once the depth has dropped to zero or below.
                        ILRewriteProfilerHelper.HelperThreadLocal.incrementHelperDepth("System.Net.HttpRuntime.ProcessRequestNotification"); //this is used for increase helper depth, if depth is > 0 , then we will not end fingerprint for frmwk
                    }
                }
                else
                {
                    // Without a callout, an entry event with an empty URL is sent only if the
                    // thread already has TLS data, and the helper depth is left alone.
                    if (tlsData != IntPtr.Zero)
                    {
                        startTicks = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond;
                        int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerpint
                        ILRewriteProfilerHelper.NativeMethods.SendToNDC_Bridge(tlsData, functionId, 0, "", -1, startTicks, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, out retEncFp, 0, 0);
                    }
                }
            }
            catch (Exception ex)
            {

                // Entry failures are swallowed so that the real pipeline call still runs; they are
                // logged only when the native log level is 0 or above.
                if (ILRewriteProfilerHelper.NativeMethods.getLogLevel() >= 0)
                {
                    // GetFileLineNumber gives 0 when no source line information exists for the top
                    // frame.
                    Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                    ILRewriteProfilerHelper.NativeHelperBase.Log(0, "Exception in : " + ex.Message + "-----line no=" + line);
                }

            }

            // Continue is what gets returned if the reflected method is not found.
            var retValue = System.Web.RequestNotificationStatus.Continue;

            var httpRuntime = new System.Web.HttpRuntime();

            if (httpRuntime != null)
            {
                // The target is static, so the instance given to Invoke is ignored. This call sits
                // outside both try blocks: an exception from the framework method reaches the
                // caller wrapped in a TargetInvocationException, and no exit event is sent.
                MethodInfo methodInfo = httpRuntime.GetType().GetMethod("ProcessRequestNotification", BindingFlags.Static | BindingFlags.NonPublic);
                if (methodInfo != null)
                {
                    retValue = (System.Web.RequestNotificationStatus)methodInfo.Invoke(httpRuntime, new object[] { IIS7WorkerRequest, context });
                }
                else
                {
                    ILRewriteProfilerHelper.NativeHelperBase.Log(0, "Invoked Method for ProcessRequestNotification is null.");

                }
            }
            else
            {
                ILRewriteProfilerHelper.NativeHelperBase.Log(0, "Could not initialise instance of HttpRuntime for ProcessRequestNotification wrapper");

            }

            try
            {

                // Elapsed milliseconds since the entry timestamp.
                long duration = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond - startTicks;

                // The exit event uses the TLS data current after the pipeline call, not the value
                // read at entry.
                IntPtr tlsData1 = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData();
                if (isCallout != 0)
                {
                    // Keys are RequestNotification flag values written as the eight-digit
                    // uppercase hex that ToString("X") gives for this int-based enum.
                    Dictionary<String, String> stagesDict = new Dictionary<String, String>();
                    //runtime-stage	val
                    stagesDict.Add("00000001", "BeginRequest");
                    stagesDict.Add("00000002", "AuthenticateRequest");
                    stagesDict.Add("00000004", "AuthorizeRequest");
                    stagesDict.Add("00000008", "ResolveRequestCache");
                    stagesDict.Add("00000010", "MapRequestHandler");
                    stagesDict.Add("00000020", "AcquireRequestState");
                    stagesDict.Add("00000040", "PreExecuteRequestHandler");
                    stagesDict.Add("00000080", "ExecuteRequestHandler");
                    stagesDict.Add("00000100", "ReleaseRequestState");
                    stagesDict.Add("00000200", "UpdateRequestCache");
                    stagesDict.Add("00000400", "LogRequest");
                    stagesDict.Add("00000800", "EndRequest");
                    stagesDict.Add("20000000", "SendResponse");

                    int statusCode = 0;
                    // By this time Response.StatusCode must have been Set correctly by the webapp
                    if (context == null)
                    {
                        ILRewriteProfilerHelper.NativeHelperBase.Log(0, "Leave:HttpContext is passed null for method: [ProcessRequestNotificationPrivate]");
                        // Returning here skips the exit event, the depth decrement and any freeing
                        // of TLS data.
                        return (int)retValue;
                    }
                    else
                    {
                        statusCode = context.Response.StatusCode;
                    }
                    
                    // Example: during BeginRequest the value 1 formats as "00000001", which the
                    // table maps to "BeginRequest".
                    String ctxCurrentNotification = (String)(context.CurrentNotification.ToString("X"));

                    // A notification value that is not in the table throws KeyNotFoundException;
                    // the catch below logs it and no exit event is sent.
                    String result = stagesDict[ctxCurrentNotification];
                    ILRewriteProfilerHelper.NativeHelperBase.Log(4, "context.CurrentNotification is [" + context.CurrentNotification.ToString("X") + "] tlsData: [" + tlsData1.ToString("X") + "] duration is [" + duration.ToString() + "] methodName is ProcessRequestNotificationPrivate] result is [" + result + "]"); 

                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerpint

                    // Exit event: opcode 1, the response status code, the duration in the slot
                    // where entry put the start time, and the stage name.
                    ILRewriteProfilerHelper.NativeMethods.SendToNDC_Bridge(tlsData1, functionId, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, result, null, 0, null, out retEncFp, 0, 0);
                    ILRewriteProfilerHelper.HelperThreadLocal.reduceHelperDepth();
                    int depth = ((IntPtr)ILRewriteProfilerHelper.HelperThreadLocal.getHelperDepth()).ToInt32();
                    // TLS data is freed only when no helper depth remains and native code reports
                    // flag 1 for this data.
                    int endfpFlag = ILRewriteProfilerHelper.NativeMethods.getEndfpFlag(tlsData1);
                    if (depth <= 0 && endfpFlag == 1)
                        ILRewriteProfilerHelper.NativeMethods.freeTLSData(tlsData1); //free TLS data on end of request case only on external lastPart
                }
                else
                {
                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerpint
                    // The non-callout exit event is sent whatever the TLS data is, with status -1
                    // and no stage name.
                    ILRewriteProfilerHelper.NativeMethods.SendToNDC_Bridge(tlsData1, functionId, 1, "", -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, out retEncFp, 0, 0);

                }
            }
            catch (Exception ex)
            {
                // Exit failures are always logged, unlike entry failures, and never reach the
                // caller; the pipeline status is still returned.
                Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                ILRewriteProfilerHelper.NativeHelperBase.Log(0, "Exception in : " + ex.Message + "------line no=" + line);
            }

            return (int)retValue;
        }

    }

}
