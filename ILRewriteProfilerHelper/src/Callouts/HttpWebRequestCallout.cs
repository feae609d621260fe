/*
 * Wraps HttpWebRequest.GetResponse and GetRequestStream so that each outgoing HTTP call is
 * reported to native code as a callout, with a begin event and an end event. For a callout, each
 * wrapper asks native code for a correlation header value and adds it under NDFPINSTANCE_HEADER
 * unless the request already has one, so whichever wrapper runs first sets it. Each then makes the
 * real call and keeps any exception. It sends the end event with the backend name, the duration
 * and whether it added the callout-done header, then throws the kept exception again with its
 * original stack trace. Entry and exit share state only through local variables and the thread's
 * TLS data.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    public static class HttpWebRequestCallout
    {
        private const String CalloutName = "HttpWebRequest";

        /// <summary>
        /// Returns the WebResponse as Object. functionInfo becomes the function id; opCode and
        /// mdToken are not read.
        /// </summary>
        public static Object GetResponse(Object HttpWebRequest, int opCode, int mdToken, int functionInfo)
        {

            ILRewriteProfilerHelper.ProfilerHelper.Log(2, "Inside wrapper for GetResponse.");

            // An argument that is not an HttpWebRequest throws InvalidCastException here, outside
            // any try block, before any event is sent.
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest;
            long isCallout = 0;
            UInt64 functionId = 0x00;
            long startTicks = 0;
            // The same base is used at the end, so both timestamps are milliseconds since the Unix
            // epoch, taken from UtcNow.
            DateTime utStartTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                functionId = (UInt64)functionInfo;
                // When this is zero, neither a begin event nor an end event is sent; only the real
                // call runs.
                isCallout = ILRewriteProfilerHelper.Native.NativeMethods.isCallOut(functionId);
                

                IntPtr tlsData = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData();
                if (isCallout != 0)
                {                    
                    // This configuration value tells getBackendName how to name the backend.
                    int configBackend =ILRewriteProfilerHelper.ProfilerHelper.get_configBackendName();
                    // backendName names the callout for the correlation header; the entry event
                    // sends an empty name.
                    string backendName = ILRewriteProfilerHelper.ProfilerHelper.getBackendName(httpWebRequest,configBackend);// default it is null, NDC will generate a name
                    // A request without a body never calls GetRequestStream, so the correlation
                    // header is added here unless that call already added it.
                    if (String.IsNullOrEmpty(httpWebRequest.Headers.Get(ILRewriteProfilerHelper.ProfilerHelper.NDFPINSTANCE_HEADER)))
                    {
                        // Native code builds the header value from this thread's TLS data and the
                        // backend name; PtrToStringAnsi turns a zero pointer into null, and a null
                        // or empty value leaves the request without the header.
                        string headerValueString = Marshal.PtrToStringAnsi(ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendName));
                        if (!String.IsNullOrEmpty(headerValueString))
                        {
                            httpWebRequest.Headers.Add(ILRewriteProfilerHelper.ProfilerHelper.NDFPINSTANCE_HEADER, headerValueString);
                        }
                    }

                    // while writing - not taken care of forking model - fork should happen before these callouts
                    startTicks = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond;
                    
                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                    // The begin event carries an empty name and the invalid return code, with the
                    // start time in the slot where the end event puts the duration.
                    ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_BEGIN, "", Constant.INVALID_RET_CODE, startTicks, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retEncFp, 0, 0);
                }
            }
            catch (Exception ex )
            {

                // Entry failures are swallowed so that the real call still happens; they are
                // logged only at native log level 0 or above.
                if (ILRewriteProfilerHelper.Native.NativeMethods.getLogLevel() >= 0)
                {
                    Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                    ILRewriteProfilerHelper.ProfilerHelper.Log(0, "Exception in : " + ex.Message + "-----line no=" + line);
                }

            }

            // response stays null if the real call throws, and failure then holds that exception.
            WebResponse response = null;
            ExceptionDispatchInfo failure = null;

            try
            {
                // A failure in the real call, such as a WebException for an HTTP error status, is
                // logged and thrown again to the caller once the exit event is sent.
                response = httpWebRequest.GetResponse();
            }
            catch (Exception exc)
            {
                Int32 line = new StackTrace(exc, true).GetFrame(0).GetFileLineNumber();

                ILRewriteProfilerHelper.ProfilerHelper.Log(0, "Exception in target method for getResponse: " + exc.Message + "------line no=" + line);
                // Capture keeps the original stack trace, so the later Throw surfaces the
                // exception as it was raised by GetResponse.
                failure = ExceptionDispatchInfo.Capture(exc);
            }

            try
            {

                // Example: a start of 5,000 ms and an end of 5,250 ms give 250.
                long duration = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond - startTicks;

                IntPtr tlsData = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData();
                // Without TLS data, no end event is sent. Throwing here lands in the catch below,
                // which logs it; the same exception is then thrown again at the end, so the caller
                // still receives it.
                if (tlsData == IntPtr.Zero)
                {
                    failure?.Throw();
                    return response;
                }
                if (isCallout != 0)
                {
                    int configBackend =ILRewriteProfilerHelper.ProfilerHelper.get_configBackendName();
                    // Recomputed because the end event carries the backend name, while the begin
                    // event sent an empty one.
                    string backendName = ILRewriteProfilerHelper.ProfilerHelper.getBackendName(httpWebRequest,configBackend); // default it is null, NDC will generate a name

                    int headerSentFlag = 0;
                    //add a header here.
                    if (String.IsNullOrEmpty(httpWebRequest.Headers.Get(ILRewriteProfilerHelper.ProfilerHelper.CALLOUTDONE_HEADER)))
                    {
                        headerSentFlag = 1;
                        httpWebRequest.Headers.Add(ILRewriteProfilerHelper.ProfilerHelper.CALLOUTDONE_HEADER, "1");
                    }

                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                    // End event: the backend name, the duration, and headerSentFlag, which tells
                    // native code whether this call added the callout-done header.
                    ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_END, backendName, Constant.INVALID_RET_CODE, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, headerSentFlag, null, null, 0, null, ref retEncFp, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Exit failures are logged and swallowed; the response or the kept failure is
                // still delivered.
                Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                ILRewriteProfilerHelper.ProfilerHelper.Log(0, "Exception in : " + ex.Message + "------line no=" + line);
            }

            // Rethrows the real call's exception with its original stack trace; with no failure,
            // the response is returned.
            failure?.Throw();
            return response;


        }

        /// <summary>
        /// Follows the same flow as GetResponse for the request body stream and returns the stream
        /// as Object, but its end part has no early return for missing TLS data.
        /// </summary>
        public static Object GetRequestStream(Object httpWebRequest, int opCode, int mdToken, int functionInfo)
        {
            HttpWebRequest req = (HttpWebRequest)httpWebRequest;
            long isCallout = 0;
            UInt64 functionId = 0x00;
            long startTicks = 0;
            DateTime utStartTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                functionId = (UInt64)functionInfo;
                isCallout = ILRewriteProfilerHelper.Native.NativeMethods.isCallOut(functionId);
                
                IntPtr tlsData = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData(); // tlsData may be null at the first time, where there is no ND header.

                if (isCallout != 0)
                {
                    int configBackend =ILRewriteProfilerHelper.ProfilerHelper.get_configBackendName();
                    string backendName = ILRewriteProfilerHelper.ProfilerHelper.getBackendName(req,configBackend); // default it is null, NDC will generate a name
                    if (String.IsNullOrEmpty(req.Headers.Get(ILRewriteProfilerHelper.ProfilerHelper.NDFPINSTANCE_HEADER)))
                    {
                        IntPtr headerValue = ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                        // The zero-pointer check comes before conversion, and Remove before Add
                        // keeps the request to a single header value.
                        if (headerValue != IntPtr.Zero)
                        {
                           string headerValueString = Marshal.PtrToStringAnsi(headerValue);
                            if (!String.IsNullOrEmpty(headerValueString))
                            {
                                req.Headers.Remove(ILRewriteProfilerHelper.ProfilerHelper.NDFPINSTANCE_HEADER);
                                req.Headers.Add(ILRewriteProfilerHelper.ProfilerHelper.NDFPINSTANCE_HEADER, headerValueString);
                            }

                        }
                    }

                    // while writing - not taken care of forking model - fork should happen before these callouts
                    startTicks = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond;

                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                    // Begin event, the same as in GetResponse: empty name, invalid return code,
                    // start time.
                    ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_BEGIN, "", Constant.INVALID_RET_CODE, startTicks, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref retEncFp, 0, 0);
                }
            }
            catch (Exception ex)
            {
                if (ILRewriteProfilerHelper.Native.NativeMethods.getLogLevel() >= 0)
                {
                    Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                    ILRewriteProfilerHelper.ProfilerHelper.Log(0, "Exception in : " + ex.Message + "-----line no=" + line);

                }

            }

            //do orig call
            object o = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // Failures here are logged and thrown again after the exit event.
                o = req.GetRequestStream();
            }
            catch (Exception exc)
            {
                Int32 line = new StackTrace(exc, true).GetFrame(0).GetFileLineNumber();

                ILRewriteProfilerHelper.ProfilerHelper.Log(0, "Exception in target method for GetRequestStream: " + exc.Message + "------line no=" + line);
                failure = ExceptionDispatchInfo.Capture(exc);
            }

            try
            {

                // Milliseconds between the start timestamp and now.
                long duration = (DateTime.UtcNow - utStartTime).Ticks / TimeSpan.TicksPerMillisecond - startTicks;

                IntPtr tlsData = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData();
                // The end event is sent even if tlsData is zero, unlike in GetResponse.
                if (isCallout != 0)
                {

                    int configBackend =ILRewriteProfilerHelper.ProfilerHelper.get_configBackendName();
                    string backendName = ILRewriteProfilerHelper.ProfilerHelper.getBackendName(req,configBackend); // default it is null, NDC will generate a name
                    ILRewriteProfilerHelper.ProfilerHelper.Log(0, "After getting backendName in Wrapper of GetRequestStream.");
                    int headerSentFlag = 0;
                    //add a header here.
                    if (String.IsNullOrEmpty(req.Headers.Get(ILRewriteProfilerHelper.ProfilerHelper.CALLOUTDONE_HEADER)))
                    {
                        // As in GetResponse, the exit event reports the header with flag 1.
                        headerSentFlag = 1;
                        req.Headers.Add(ILRewriteProfilerHelper.ProfilerHelper.CALLOUTDONE_HEADER, "1");
                    }

                    int retEncFp = 0; // retEncFP - NDC return encfp flag for encrypted fingerprint
                    // End event with the backend name, the duration and the flag for whether this
                    // call added the callout-done header.
                    ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_Bridge(tlsData, functionId, (int)cbHdrType.CALLOUT_END, backendName, Constant.INVALID_RET_CODE, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, headerSentFlag, null, null, 0, null, ref retEncFp, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Exit failures are logged and swallowed, so the stream or the kept failure still
                // reaches the caller.
                Int32 line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();

                ILRewriteProfilerHelper.ProfilerHelper.Log(0, "Exception in : " + ex.Message + "------line no=" + line);
            }

            // Rethrows the real call's exception with its original stack trace; otherwise the
            // stream is returned.
            failure?.Throw();
            return o;

        }

    }
}
