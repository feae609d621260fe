using System;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;

#if NETFRAMEWORK
using System.Web;
using System.Data;
using System.Net.Http;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
#else
using Microsoft.AspNetCore.Http;
using ILRewriteProfilerHelper.Transport;
#endif

// --------------------------------------------------------------
// Start Compatibility file for .NetCore agent build
// Caller info attributes are defined here so that the .NetCore and .NetFx builds share the same source.

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// These caller-info attributes are declared here so the .NET Core and .NET Framework builds
    /// compile from the same source. The compiler recognises them by their full name in
    /// System.Runtime.CompilerServices, so the namespace and names must stay exactly as written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class CallerMemberNameAttribute: Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class CallerFilePathAttribute: Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class CallerLineNumberAttribute: Attribute { }
}

// End Compatibility file for .NetCore agent build
// --------------------------------------------------------------


namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Per-thread state for the helper. It tracks a nesting depth and two flags in named thread
    /// data slots, and links each request to the native transaction handle ("tlsData") held in the
    /// bridge, HttpContext.Items and the logical CallContext.
    /// </summary>
    public static class HelperThreadLocal
    {
        public static DateTime baseTime = DateTime.MinValue;
        /// <summary>
        /// ThreadStatic makes this field start as null on every new thread. getTlsData() relies on
        /// that null to fetch the named slots once per thread and seed their initial values.
        /// </summary>
        [ThreadStatic]
        public static LocalDataStoreSlot helperDepthSlot = null;
        /// <summary>
        /// These two fields are not ThreadStatic. They are reassigned whenever a thread first runs
        /// getTlsData(), which is harmless only because GetNamedDataSlot returns the same slot for
        /// the same name.
        /// </summary>
        static LocalDataStoreSlot stackTraceFlagSlot = null;
        public static LocalDataStoreSlot httpReqRespFlagSlot = null;
        /// <summary>
        /// Returns -1 for any non-hex character, which tells the caller to keep the '%' as a
        /// literal.
        /// </summary>
        private static int HexToInt(char h)
        {
            if (h >= '0' && h <= '9')
                return h - '0';
            if (h >= 'a' && h <= 'f')
                return h - 'a' + 10;
            if (h >= 'A' && h <= 'F')
                return h - 'A' + 10;

            return -1;
        }

        /// <summary>
        /// Each %XX escape becomes one char with that byte value. Escapes are not combined into
        /// multi-byte UTF-8 sequences, so "%41" gives "A" but "%C3%A9" gives two chars.
        /// </summary>
        private static string UrlDecodeInternal(string value, Encoding encoding)
        {
            if (value == null) return null;
            int num = value.Length;
            StringBuilder sb = new StringBuilder(num);

            for (int idx = 0; idx < num; ++idx)
            {
                char ch = value[idx];
                // Two characters must follow the '%' for it to be an escape. A trailing "%" or
                // "%4" is copied unchanged.
                if (ch == '%' && idx < num - 2)
                {
                    int xh = HexToInt(value[idx + 1]);
                    int yh = HexToInt(value[idx + 2]);

                    if (0 <= xh && 0 <= yh)
                    {
                        byte b = (byte)((xh << 4) | yh);
                        // Skip the two hex digits that were just consumed.
                        idx += 2;
                        sb.Append((char)b);
                        continue;
                    }
                }

                if ((ch & 0xff80) == 0)
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Returns null for null input. Any other string is decoded even if it contains no escapes.
        /// </summary>
        public static string UrlDecoder(string encodedValue)
        {
            if (encodedValue == null) return null;
            return UrlDecodeInternal(encodedValue, Encoding.UTF8);
        }

        /// <summary>
        /// The slot must already be seeded by getTlsData() on this thread. Unboxing an empty slot
        /// as IntPtr throws.
        /// </summary>
        public static IntPtr getHelperDepth()
        {
            return (IntPtr)Thread.GetData(helperDepthSlot);
        }

        [System.Security.SecuritySafeCritical]
        public static void incrementHelperDepth(string p_MethodName)
        {
            try
            {
                int v_helperDepth = ((IntPtr)Thread.GetData(helperDepthSlot)).ToInt32();
                v_helperDepth += 1;
                Thread.SetData(helperDepthSlot, new IntPtr(v_helperDepth));
            }
            catch (Exception e)
            {
                int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Exception Occurred: for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + p_MethodName + " " + e.Message + "---line no=" + iLineNumber);
            }
        }

        /// <summary>
        /// Never lets the depth go below 0. When the outermost level exits, the bridge handle is
        /// cleared so the next request on this thread starts a new transaction instead of reusing
        /// the old one.
        /// </summary>
        public static void reduceHelperDepth()
        {
            try
            {
                int v_helperDepth = ((IntPtr)Thread.GetData(helperDepthSlot)).ToInt32();
                v_helperDepth -= 1;
                if (v_helperDepth <= 0)
                {
                    Thread.SetData(helperDepthSlot, new IntPtr(0));
                    NativeMethodsWrapper.setTlsData_Bridge(IntPtr.Zero); // Setting tlsData in bridge to IntPtr.Zero, when helperDepth is <= 0.
                    // Read the handle back to confirm the native side accepted the reset; a
                    // failure is only logged.
                    if (NativeMethodsWrapper.getTlsData_Bridge() != IntPtr.Zero)
                    {
                        ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Failed to Set tlsData in Bridge to IntPtr.Zero, when helperDepth is <= 0.");
                    }
                }
                else
                {
                    Thread.SetData(helperDepthSlot, new IntPtr(v_helperDepth));
                }
            }
            catch (Exception e)
            {
                int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Exception Occurred: for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message + "---line no=" + iLineNumber);
            }
        }

        /// <summary>
        /// Initialises this thread's slots on first use. It sets depth 0 and both flags to 1, but
        /// only when the depth slot is still empty, so values left by earlier work on the thread
        /// are kept.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public static IntPtr getTlsData()
        {
            IntPtr v_tlsData = IntPtr.Zero;
            try
            {
                v_tlsData = ProfilerHelper.getTlsData_from_Bridge_Context_Items("getTlsData");
                if (helperDepthSlot == null)
                {
                    helperDepthSlot = Thread.GetNamedDataSlot("helperDepth");
                    stackTraceFlagSlot = Thread.GetNamedDataSlot("stackTraceFlag");
                    httpReqRespFlagSlot = Thread.GetNamedDataSlot("httpReqRespFlag");
                    object v_helperDepthObj = null;
                    try
                    {
                        v_helperDepthObj = Thread.GetData(helperDepthSlot);
                    }
                    catch (Exception e)
                    {
                        int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                        ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Exception Occurred: in getting helperDepthSlot: v_tlsData is: [" + v_tlsData.ToString("X") + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message + "---line no=" + iLineNumber);
                    }
                    if (v_helperDepthObj == null)
                    {
                        Thread.SetData(helperDepthSlot, new IntPtr(0));
                        Thread.SetData(stackTraceFlagSlot, 1);
                        Thread.SetData(httpReqRespFlagSlot, 1);
                    }
                }
            }
            catch (Exception e)
            {
                int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Exception Occurred: returning v_tlsData as: [" + v_tlsData.ToString("X") + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message + "---line no=" + iLineNumber);
                return v_tlsData;
            }
            return v_tlsData;
        }


#if NETFRAMEWORK
        /// <summary>
        /// Integrated-pipeline entry. The lookup order is bridge handle, then the handle cached in
        /// context.Items, and only when both are missing a new transaction is started natively. A
        /// nonzero inandout returned from the native start makes the response a 503. On any
        /// exception the handle found so far is returned, which may be IntPtr.Zero.
        /// </summary>
        public static IntPtr getTlsData(HttpContext context, string hdrStr, string url, object obj, ref int inandout)
        {
            string vUserIdentityBase64 = "";
            string vUserIdentityQuery = "";
            string vCorrelationId = "";
            IntPtr v_tlsData = IntPtr.Zero;
            IntPtr v_correlationIdHeader = IntPtr.Zero;
            try
            {
                v_tlsData = NativeMethods.getTlsData_Bridge();
                if (v_tlsData == IntPtr.Zero)
                {
                    if (context != null && context.Items != null && context.Items.Contains("ND_TX_Data"))
                    {
                        v_tlsData = (IntPtr)context.Items["ND_TX_Data"];
                        setTlsData(v_tlsData);
                    }
                    else
                    {
                        string vUserIdentity = "";
                        if (NativeMethods.enableNVNDFlag() == 1)
                        {
                            NativeHelperBase.GetNDNVCookie(context, ref vUserIdentityBase64, ref vUserIdentityQuery, ref vUserIdentity);
                        }
                        // GetStartTime is non-public on HttpWorkerRequest, so it is reached by
                        // reflection. obj must be the worker request of this request.
                        DateTime startTime = Convert.ToDateTime(typeof(HttpWorkerRequest).GetMethod("GetStartTime", BindingFlags.NonPublic | BindingFlags.Instance).Invoke((HttpWorkerRequest)obj, null));
                        DateTime stopTime = DateTime.UtcNow;
                        TimeSpan TS = stopTime.Subtract(startTime);
                        // Milliseconds the request has waited since it started. For example, 2.5 s
                        // gives 2500.
                        long tStamp = TS.Ticks / TimeSpan.TicksPerMillisecond;
                        TimeSpan tTS2 = DateTime.UtcNow - baseTime;
                        // One tick is 100 ns, so dividing by 10 gives microseconds elapsed since
                        // baseTime.
                        long tcStamp = tTS2.Ticks / 10; // to microseconds
                        v_correlationIdHeader = NativeMethods.getCorrelationIdHeaderBridge();
                        if (v_correlationIdHeader != IntPtr.Zero)
                        {
                            string correlationIdHeader = Marshal.PtrToStringAnsi(v_correlationIdHeader);
                            vCorrelationId = context.Request.Headers.Get(correlationIdHeader);
                            if (!String.IsNullOrEmpty(vCorrelationId))
                            {
                                // Keep only the part before the first ", ", e.g. "abc, def"
                                // becomes "abc". A value that begins with ", " (index 0) is kept
                                // whole.
                                int inCidAppIdx = vCorrelationId.IndexOf(", ");
                                if (inCidAppIdx > 0)
                                {
                                    vCorrelationId = vCorrelationId.Substring(0, inCidAppIdx);
                                }
                            }
                        }
                        string method = context.Request.HttpMethod;
                        NameValueCollection collectionAll = context.Request.Headers;
                        string reqAndMethodParam = url + "|" + method;
                        // This string always holds at least "|", so the escaping always runs.
                        if (!String.IsNullOrEmpty(reqAndMethodParam))
                        {
                            reqAndMethodParam = new StringBuilder(reqAndMethodParam).Replace(",", "%27").Replace("\n", "%4A").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").ToString();
                        }
                        StringBuilder sbHdrData = new StringBuilder();
                        foreach (string key in collectionAll.AllKeys)
                        {
                            String headerVal = collectionAll.Get(key);
                            if(headerVal != null)
                            {
                                // Only values that parse as URIs are decoded, so that escaped URLs
                                // reach the native side in readable form.
                                if(Uri.IsWellFormedUriString(headerVal, UriKind.RelativeOrAbsolute))
                                {
                                    headerVal = UrlDecoder(headerVal);
                                }
                            }
                            
                            // Escape '=', '&' and '+' inside the value so the
                            // "key=value&key=value" layout below can be split without ambiguity.
                            headerVal = (new StringBuilder(headerVal).Replace("=", "%3D").Replace("&", "%26").Replace("+", "%2B")).ToString();
                            sbHdrData.Append(key + "=" + headerVal + "&");
                        }
                        // Drop the trailing '&' left by the last header.
                        if (sbHdrData.Length > 0)
                            sbHdrData.Length--;
                        string hdrData = sbHdrData.ToString();
                        if (!String.IsNullOrEmpty(hdrData))
                        {
                            // A second escaping pass over the whole string covers characters the
                            // native side treats as delimiters. It runs after joining, so the '='
                            // and '&' separators themselves are left alone.
                            hdrData = (new StringBuilder(hdrData).Replace(",", "%2C").Replace("\n", "%A").Replace("\r", "%4D").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").Replace("|", "%124").Replace(":", "%3A").Replace("^", "%5E").Replace(";", "%3B")).ToString();
                        }
                        NativeMethods.startFP_Bridge(hdrStr, reqAndMethodParam, hdrData, vUserIdentityBase64, vUserIdentityQuery, vCorrelationId, tStamp, tcStamp, url, ref inandout);
                        if (inandout != 0)
                        {
                            context.Response.StatusCode = 503; // Service Unavailable 
                        }
                        // Read the handle the native start has just created and publish it to the
                        // bridge, CallContext and Items.
                        v_tlsData = NativeMethods.getTlsData_Bridge();
                        setTlsData(v_tlsData);
                        NativeMethods.CaptureHttpReqRespHeaders(v_tlsData, hdrData, "req", -1);
                        // Caching the handle in Items lets later calls for the same request take
                        // the reuse branch above. ND_ORIG_REQUEST marks the request that started
                        // the transaction.
                        if (context != null && context.Items != null && !context.Items.Contains("ND_TX_Data"))
                        {
                            context.Items.Add("ND_TX_Data", v_tlsData);
                        }
                        if (context != null && context.Items != null && !context.Items.Contains("ND_ORIG_REQUEST"))
                        {
                            context.Items.Add("ND_ORIG_REQUEST", 1);
                        }
                        // A new transaction always begins at depth 0 with the request/response
                        // flag set.
                        Thread.SetData(helperDepthSlot, new IntPtr(0));
                        Thread.SetData(httpReqRespFlagSlot, 1);
                    }
                }
                else
                {
                    IntPtr depth = (IntPtr)Thread.GetData(helperDepthSlot);
                    // A live handle is stored in Items only when helpers are nested more than one
                    // level deep.
                    if (depth.ToInt32() > 1)
                    {
                        if (context != null && context.Items != null && !context.Items.Contains("ND_TX_Data"))
                        {
                            context.Items.Add("ND_TX_Data", v_tlsData);
                            setTlsData(v_tlsData);
                        }
                    }
                }

                return v_tlsData;
            }
            catch (Exception e)
            {
                int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(NativeHelperBase.g_Log_LogLevels.LL_Error, "Exception Occurred: Adding v_tlsData in CallContext, returning v_tlsData as: [" + v_tlsData.ToString("X") + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message + "---line no=" + iLineNumber);
                return v_tlsData;
            }

        }

        /// <summary>
        /// Publishes the handle in three places: the native bridge, the logical CallContext (which
        /// flows to async continuations), and the current request's Items when it is not already
        /// there. Failures are logged and not rethrown.
        /// </summary>
        public static void setTlsData(IntPtr tlsData)
        {
            try
            {
                NativeMethods.setTlsData_Bridge(tlsData);
                CallContext.LogicalSetData("TLSDATA", tlsData);
                HttpContext context = HttpContext.Current;
                if (context != null)
                {
                    if (context.Items == null || (context != null && context.Items != null && !context.Items.Contains("ND_TX_Data")))
                        context.Items.Add("ND_TX_Data", tlsData);
                }
            }
            catch (Exception e)
            {
                int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(NativeHelperBase.g_Log_LogLevels.LL_Error, "Exception Occurred: for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + e.Message + "---line no=" + iLineNumber);
            }
        }

        //This is being called in Classic pipeline,
        [System.Security.SecuritySafeCritical]
        public static IntPtr GetTlsDataClassic(HttpWorkerRequest context, string hdrStr, string url, object obj)
        {
            string vUserIdentityBase64 = "";
            string vUserIdentityQuery = "";
            string vCorrelationId = "";
            string hdrData = "";
            IntPtr v_tlsData = IntPtr.Zero;
            IntPtr v_correlationIdHeader = IntPtr.Zero;
            try
            {
                v_tlsData = NativeMethods.getTlsData_Bridge();
                if (v_tlsData == IntPtr.Zero)
                {
                    if (CallContext.LogicalGetData("ND_TX_DATA") != null)
                    {
                        v_tlsData = (IntPtr)CallContext.LogicalGetData("ND_TX_DATA");
                        setTlsData(v_tlsData);
                    }
                    else
                    {
                        string vHeaderName;
                        String vHeaderVal;
                        // Known headers are addressed by index from 0 up to RequestHeaderMaximum.
                        // Empty values are skipped.
                        for (int Index = 0; Index < HttpWorkerRequest.RequestHeaderMaximum; Index++)
                        {
                            vHeaderVal = context.GetKnownRequestHeader(Index);
                            if (vHeaderVal != null && vHeaderVal.Length > 0)
                            {
                                vHeaderName = HttpWorkerRequest.GetKnownRequestHeaderName(Index);
                                if (vHeaderName != null && vHeaderName.Length > 0)
                                {
                                    // Unlike the integrated path, values here are neither
                                    // URL-decoded nor escaped for '=', '&' and '+', and the
                                    // trailing '&' is kept.
                                    hdrData = hdrData + vHeaderName.ToString() + "=" + vHeaderVal.ToString() + "&";
                                }
                            }
                        }
                        // Each entry is a [name, value] pair.
                        string[][] headers = context.GetUnknownRequestHeaders();
                        if (headers != null)
                        {
                            for (int Index = 0; Index < headers.Length; Index++)
                            {
                                vHeaderName = headers[Index][0];
                                if (vHeaderName != null)
                                {
                                    vHeaderVal = headers[Index][1];
                                    hdrData = hdrData + vHeaderName.ToString() + "=" + vHeaderVal.ToString() + "&";

                                }
                            }
                        }
                        v_correlationIdHeader = NativeMethods.getCorrelationIdHeaderBridge();
                        if (v_correlationIdHeader != IntPtr.Zero)
                        {
                            string correlationIdHeader = Marshal.PtrToStringAnsi(v_correlationIdHeader);
                            vCorrelationId = context.GetUnknownRequestHeader(correlationIdHeader);
                            if (!String.IsNullOrEmpty(vCorrelationId))
                            {
                                int inCidAppIdx = vCorrelationId.IndexOf(", ");
                                if (inCidAppIdx > 0)
                                {
                                    vCorrelationId = vCorrelationId.Substring(0, inCidAppIdx);
                                }
                            }
                        }

                        if (!String.IsNullOrEmpty(hdrData))
                        {
                            hdrData = (new StringBuilder(hdrData).Replace(",", "%27").Replace("\n", "%4A").Replace("\r", "%4D").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").Replace("|", "%124").Replace(":", "%3A").Replace("^", "%5E")).ToString();
                        }

                        DateTime startTime = Convert.ToDateTime(typeof(HttpWorkerRequest).GetMethod("GetStartTime", BindingFlags.NonPublic | BindingFlags.Instance).Invoke((HttpWorkerRequest)obj, null));
                        DateTime stopTime = DateTime.UtcNow;
                        TimeSpan TS = stopTime.Subtract(startTime);
                        long tStamp = TS.Ticks / TimeSpan.TicksPerMillisecond;

                        // Microseconds since the Unix epoch, the same unit the integrated path sends.
                        DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
                        TimeSpan TS2 = DateTime.UtcNow - baseTime;
                        long tcStamp = TS2.Ticks / 10; // to microseconds

                        int inandout = 0;
                        NativeMethods.startFP_Bridge(hdrStr, url, hdrData, vUserIdentityBase64, vUserIdentityQuery, vCorrelationId, tStamp, tcStamp, url, ref inandout);
                        v_tlsData = NativeMethods.getTlsData_Bridge();
                        // Set before the ND_TX_DATA check so later CallContext lookups on this
                        // logical flow see the new handle.
                        CallContext.LogicalSetData("TLSDATA", v_tlsData);

                        if (CallContext.LogicalGetData("ND_TX_DATA") == null)
                            CallContext.LogicalSetData("ND_TX_DATA", v_tlsData);
                        if (CallContext.LogicalGetData("ND_ORIG_REQUEST") == null)
                        {
                            CallContext.LogicalSetData("ND_ORIG_REQUEST", 1);
                        }
                        Thread.SetData(helperDepthSlot, new IntPtr(0));
                        Thread.SetData(httpReqRespFlagSlot, 1);
                    }
                }
                else
                {
                    IntPtr depth = (IntPtr)Thread.GetData(helperDepthSlot);
                    if (depth.ToInt32() > 1)
                    {
                        if (CallContext.LogicalGetData("ND_TX_DATA") == null)
                            CallContext.LogicalSetData("ND_TX_DATA", v_tlsData);
                        setTlsData(v_tlsData);
                    }
                }
            }
            catch (Exception e)
            {

                int iLineNumber = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(NativeHelperBase.g_Log_LogLevels.LL_Error, "getTlsData(context, hdrStr, url) Exception, return IntPtr.Zero " + e.Message + "------line no=" + iLineNumber);

                NativeHelperBase.Log(NativeHelperBase.g_Log_LogLevels.LL_Error, "tls Data not null, tlsData:" + v_tlsData.ToString("X") + " helperDepth:" + ((IntPtr)Thread.GetData(helperDepthSlot)).ToInt32().ToString());
                // Even on failure, whatever handle was obtained is published and returned so
                // callers keep working with it.
                CallContext.LogicalSetData("TLSDATA", v_tlsData);
                return v_tlsData;
            }

            CallContext.LogicalSetData("TLSDATA", v_tlsData);
            return v_tlsData;
        }
#else
        /// <summary>
        /// ASP.NET Core entry. The lookup order is bridge handle, then the handle cached in
        /// context.Items, and only when both are missing a new transaction is started with the URL,
        /// method, request headers and correlation id. obj is the hosting context, whose
        /// StartTimestamp gives the time the request waited before this call.
        /// </summary>
        public static IntPtr getTlsData(HttpContext context, string hdrStr, string url, object obj)
        {
            string vCorrelationId = "";
            IntPtr v_tlsData = IntPtr.Zero;
            try
            {
                v_tlsData = NativeMethodsWrapper.getTlsData_Bridge();
                if (v_tlsData == IntPtr.Zero)
                {
                    if (context.Items.ContainsKey(ProfilerHelper.ND_TX_DATA))
                    {
                        v_tlsData = (IntPtr)context.Items[ProfilerHelper.ND_TX_DATA];
                        setTlsData(v_tlsData);
                    }
                    else
                    {
                        long tStamp = 0;
                        object startTimestamp = obj?.GetType().GetProperty("StartTimestamp")?.GetValue(obj, null);
                        if (startTimestamp is long ts && ts != 0)
                        {
                            tStamp = (long)System.Diagnostics.Stopwatch.GetElapsedTime(ts).TotalMilliseconds;
                        }
                        long tcStamp = (DateTime.UtcNow - baseTime).Ticks / 10; // to microseconds
                        IntPtr v_correlationIdHeader = NativeMethodsWrapper.getCorrelationIdHeaderBridge();
                        if (v_correlationIdHeader != IntPtr.Zero)
                        {
                            string correlationIdHeader = Marshal.PtrToStringAnsi(v_correlationIdHeader);
                            if (!String.IsNullOrEmpty(correlationIdHeader))
                            {
                                vCorrelationId = context.Request.Headers[correlationIdHeader].ToString();
                                int inCidAppIdx = vCorrelationId.IndexOf(", ");
                                if (inCidAppIdx > 0)
                                {
                                    vCorrelationId = vCorrelationId.Substring(0, inCidAppIdx);
                                }
                            }
                        }
                        string reqAndMethodParam = url + "|" + context.Request.Method;
                        reqAndMethodParam = new StringBuilder(reqAndMethodParam).Replace(",", "%27").Replace("\n", "%4A").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").ToString();
                        StringBuilder sbHdrData = new StringBuilder();
                        foreach (var header in context.Request.Headers)
                        {
                            String headerVal = header.Value.ToString();
                            if (Uri.IsWellFormedUriString(headerVal, UriKind.RelativeOrAbsolute))
                            {
                                headerVal = UrlDecoder(headerVal);
                            }
                            headerVal = (new StringBuilder(headerVal).Replace("=", "%3D").Replace("&", "%26").Replace("+", "%2B")).ToString();
                            sbHdrData.Append(header.Key + "=" + headerVal + "&");
                        }
                        if (sbHdrData.Length > 0)
                            sbHdrData.Length--;
                        string hdrData = (new StringBuilder(sbHdrData.ToString()).Replace(",", "%2C").Replace("\n", "%A").Replace("\r", "%4D").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").Replace("|", "%124").Replace(":", "%3A").Replace("^", "%5E").Replace(";", "%3B")).ToString();
                        int inandout = 0;
                        v_tlsData = NativeMethodsWrapper.startFP_BridgeCore(hdrStr, reqAndMethodParam, hdrData, "", "", vCorrelationId, tStamp, tcStamp, ref inandout);
                        if (inandout != 0)
                        {
                            context.Response.StatusCode = 503; // Service Unavailable
                        }
                        setTlsData(v_tlsData);
                        if (NativeMethodsWrapper.getHttpReqCaptureFlag() == 1)
                        {
                            NativeMethodsWrapper.CaptureHttpReqRespHeaders(v_tlsData, hdrData, "req", -1);
                        }
                        context.Items[ProfilerHelper.ND_TX_DATA] = v_tlsData;
                        context.Items[ProfilerHelper.ND_ORIG_REQUEST] = 1;
                        Thread.SetData(helperDepthSlot, new IntPtr(0));
                        Thread.SetData(httpReqRespFlagSlot, 1);
                    }
                }
                else if (((IntPtr)Thread.GetData(helperDepthSlot)).ToInt32() > 1 && !context.Items.ContainsKey(ProfilerHelper.ND_TX_DATA))
                {
                    context.Items.Add(ProfilerHelper.ND_TX_DATA, v_tlsData);
                    setTlsData(v_tlsData);
                }
                return v_tlsData;
            }
            catch (Exception e)
            {
                ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Exception Occurred: returning v_tlsData as: [" + v_tlsData.ToString("X") + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message);
                return v_tlsData;
            }
        }

        /// <summary>
        /// Publishes the handle to the bridge and to the logical CallContext, which flows to async
        /// continuations.
        /// </summary>
        public static void setTlsData(IntPtr tlsData)
        {
            NativeMethodsWrapper.setTlsData_Bridge(tlsData);
            CallContext.LogicalSetData("TLSDATA", tlsData);
        }
#endif
    }

#if !NETFRAMEWORK
    /// <summary>
    /// .NET Core has no remoting CallContext; logical data is kept per async flow, and GetData
    /// reads the same store.
    /// </summary>
    public static class CallContext
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, AsyncLocal<object>> s_slots = new System.Collections.Concurrent.ConcurrentDictionary<string, AsyncLocal<object>>();

        public static object LogicalGetData(string name)
        {
            return s_slots.TryGetValue(name, out AsyncLocal<object> slot) ? slot.Value : null;
        }

        public static void LogicalSetData(string name, object data)
        {
            s_slots.GetOrAdd(name, _ => new AsyncLocal<object>()).Value = data;
        }

        public static object GetData(string name)
        {
            return LogicalGetData(name);
        }
    }
#endif
}
