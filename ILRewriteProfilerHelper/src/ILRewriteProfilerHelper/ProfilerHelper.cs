/*
 * Provides the static entry and exit hooks that rewritten methods call, plus helpers that turn
 * request URIs and connection strings into backend names. A PriteriaBeginMethod overload takes a
 * start timestamp and passes the target instance and arguments to MgdEnteredFunction64, which may
 * fill in a backend name, query and sequence number by reference. All of these travel in the
 * returned CallTargetState to PriteriaEndMethod, which reports the exit to MgdExitedFunction64
 * with the same values. The backend-name builders produce pipe-separated names for HttpClient,
 * HttpWebRequest, SQL, Oracle and message-queue targets; several of them also store their result
 * in the static ND_BE_NAME. Log level and the backend-name setting are read from the native side
 * once and cached.
 */
using ProfilerHelper;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.WebSockets;
using System.IO.Pipes;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.Primitives;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using ILRewriteProfilerHelper.Transport;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        public const string ND_TX_DATA = "ND_TX_Data";
        public const string ND_ORIG_REQUEST = "ND_ORIG_REQUEST";

        /// <summary>
        /// Begin hook for a target with no arguments. The timestamp is read before the native entry
        /// call, so it marks the moment of entry. Backend name, query and sequence number start as
        /// null, null and 0 and are passed by ref, so MgdEnteredFunction64 can set them. Whatever
        /// it sets is copied into the returned state, which the caller must pass back to
        /// PriteriaEndMethod for the same call.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget>(TTarget instance, Int64 finfo)
        {
            long start_time = PerfCounter.Start();

            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, null, null, null, null, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, null, null, null, null, backendname, query, sequence_number);
        }

        /// <summary>
        /// One-argument form of the same flow. A value-type TArg is boxed when it goes into the
        /// object slots of the native call and of the state. The ref parameter only lets the call
        /// site pass the argument by reference; this method never writes to it, so the target sees
        /// the original value.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg>(TTarget instance, Int64 finfo, ref TArg arg)
        {
            long start_time = PerfCounter.Start();

            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, null, null, null, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, null, null, null, backendname, query, sequence_number);
        }

        /// <summary>
        /// Two-argument form; argument slots that are not used are passed as null both to the
        /// native call and to the state.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, null, null, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, null, null, backendname, query, sequence_number);
        }

        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, null, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, null, backendname, query, sequence_number);
        }
        /// <summary>
        /// With four arguments every argument slot of MgdEnteredFunction64 and of the state is
        /// filled.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, arg3, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, arg3, backendname, query, sequence_number);
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, arg3, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, arg3, backendname, query, sequence_number);
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, arg3, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, arg3, backendname, query, sequence_number);
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5, ref TArg6 arg6)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, arg3, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, arg3, backendname, query, sequence_number);
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5, ref TArg6 arg6, ref TArg7 arg7)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, arg3, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, arg3, backendname, query, sequence_number);
        }

        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7, TArg8>(TTarget instance, Int64 finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5, ref TArg6 arg6, ref TArg7 arg7, ref TArg8 arg8)
        {
            long start_time = PerfCounter.Start();
            string backendname = null;
            string query = null;
            long sequence_number = 0;
            MgdEnteredFunction64(0, finfo, start_time, instance, arg, arg1, arg2, arg3, ref backendname, ref query, ref sequence_number);
            return new CallTargetState(finfo, start_time, instance, arg, arg1, arg2, arg3, backendname, query, sequence_number);
        }
        /// <summary>
        /// Form for call sites that hold their arguments in an object[]. It forwards elements 0 to
        /// 3 by reference to the four-argument overload, so the array must have at least four
        /// elements or the indexing throws IndexOutOfRangeException. Elements after index 3 are not
        /// read.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget>(TTarget instance, Int64 finfo, object[] arguments)
        {
            return PriteriaBeginMethod<TIntegration, TTarget, object, object, object, object>(instance, finfo, ref arguments[0], ref arguments[1], ref arguments[2], ref arguments[3]);
        }

        /// <summary>
        /// End hook for a void target. It reports the exit with the values kept in the state,
        /// passes no return object, and gives back the default CallTargetReturn.
        /// </summary>
        public static CallTargetReturn PriteriaEndMethod<TIntegration, TTarget>(
          TTarget instance,
          Exception exception,
          in CallTargetState state)
        {
            MgdExitedFunction64(0, state._finfo, state._starttime, state._arg0, state._arg1, state._arg2, state._arg3, state._arg4, state._backendName, null, state._query, state._sequence_number);
            return CallTargetReturn.GetDefault();
        }

        /// <summary>
        /// End hook for a target that returns a value. Only an awaitable result is handed to the
        /// native exit call. A Task, including any Task&lt;T&gt; because it derives from Task, or a
        /// non-generic ValueTask goes through as the return object. Any other value is replaced by
        /// null there. In both branches the original value is wrapped unchanged for the caller.
        /// </summary>
        public static CallTargetReturn<TReturn> PriteriaEndMethod<TIntegration, TTarget, TReturn>(
          TTarget instance,
          TReturn returnValue,
          Exception exception,
          in CallTargetState state)
        {
            if (!(returnValue is System.Threading.Tasks.Task) && !(returnValue is System.Threading.Tasks.ValueTask))
            {
                MgdExitedFunction64(0, state._finfo, state._starttime, state._arg0, state._arg1, state._arg2, state._arg3, state._arg4, state._backendName, null, state._query, state._sequence_number);
            }
            else
            {
                MgdExitedFunction64(0, state._finfo, state._starttime, state._arg0, state._arg1, state._arg2, state._arg3, state._arg4, state._backendName, returnValue, state._query, state._sequence_number);
            }
            return new CallTargetReturn<TReturn>(returnValue);
        }
        /// <summary>
        /// A HavocException is logged at level 1 and thrown again, so it reaches the caller of the
        /// instrumented method. Any other exception is only logged at level 1, and the method then
        /// returns normally.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PriteriaLogException<TIntegration, TTarget>(Exception exception)
        {
            if (exception is HavocException)
            {
                HavocException exp = exception as HavocException;
                Log(1, "HavocException Message = " + exception.Message);
                throw exp;
            }
            Log(1, "Exception Message = " + exception.Message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T GetDefaultValue<T>()
        {
            return default;
        }

        /// <summary>
        /// Writes through the native logger only when the cached level is at least the requested
        /// one, so a smaller number is more important. For example, level 0 messages pass whenever
        /// the configured level is 0 or higher. The Caller attributes fill in the caller's file,
        /// line and member name. The file path is cut to its last backslash-separated part, so
        /// "src\Helper.cs" becomes "Helper.cs". With no backslash, LastIndexOf gives -1, and adding
        /// 1 keeps the whole path.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        internal static void Log(int level, string logStr, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "")
        {
            if (getLogLevel() >= level)
                NativeMethodsWrapper.Log(level, logStr, file.Substring(file.LastIndexOf("\\") + 1), line, funcName);
        }
        /// <summary>
        /// Reads the native log level on first use and caches it in logLevel, with -1 meaning "not
        /// read yet". If the native side itself returns -1, it is asked again on every call.
        /// </summary>
        internal static int getLogLevel()
        {
            if (logLevel == -1)
            {
                logLevel = NativeMethodsWrapper.getLogLevel();
            }
            return logLevel;
        }
        /// <summary>
        /// Copies propagation headers from the native side onto a request object. The native text
        /// is read as ANSI, trimmed and split into lines on "\n". Each line is split on ":" and
        /// read as name/value pairs at even indexes. For example, "h1:v1\nh2:v2" sets h1 to v1 and
        /// h2 to v2, and "a:b:c:d" on one line sets both a and c. Empty pieces are dropped. A
        /// trailing name with no value after it is skipped by the j + 1 check.
        /// </summary>
        internal static void getpropogationheader(object args1, nint tlsData)
        {
            nint prgstrSerializedTx = NativeMethodsWrapper.getpropogationheader_Bridge(tlsData);
            string s_header_str = Marshal.PtrToStringAnsi(prgstrSerializedTx).Trim();
            if (s_header_str.Length == 0)
            {
                return;
            }

            string[] lineseparator = new[] { "\n" };
            string[] separator = new string[] { ":" };
            // The count caps the number of pieces Split returns. After 100 pieces, the rest of the
            // text stays in the last piece.
            int count = 100;
            string[] lines = s_header_str.Split(lineseparator, count, StringSplitOptions.RemoveEmptyEntries);
            string[] part = null;

            foreach (var line in lines)
            {
                part = line.Split(separator, count, StringSplitOptions.RemoveEmptyEntries);

                for (int j = 0; j < part.Length; j += 2)
                {

                    // The target is matched by the full name of its runtime type as a string. Only
                    // these exact types are handled, so a type derived from one of them matches no
                    // branch and gets no headers.
                    if (args1.GetType().ToString() == "System.Net.Http.HttpRequestMessage" && j + 1 < part.Length)
                    {
                        System.Net.Http.HttpRequestMessage p_hr_mssg = (System.Net.Http.HttpRequestMessage)args1;
                        // HttpHeaders.Add adds to any values already present for a name, so the
                        // old header is removed first and the propagated value becomes the only
                        // one.
                        if (p_hr_mssg.Headers.Contains(part[j])) p_hr_mssg.Headers.Remove(part[j]);
                        p_hr_mssg.Headers.Add(part[j], part[j + 1]);
                    }
                    else if (args1.GetType().ToString() == "System.Web.HttpContext" && j + 1 < part.Length)
                    {
                        // In this branch the context is read through a public "HttpContext"
                        // property found by reflection and cast to the ASP.NET Core HttpContext.
                        // The break here and below leaves only the pair loop of the current line;
                        // the next line is still processed.
                        Type tin = args1.GetType();
                        if (tin == null)
                        {
                            Log(1, "The type object is null");
                            break;
                        }
                        HttpContext oCurrentContext = (HttpContext)tin.GetProperty("HttpContext").GetValue(args1, null);
                        if (oCurrentContext == null)
                        {
                            break;
                        }

                        // Adding a key that already exists to the header dictionary throws, so an
                        // existing entry is removed before the value is added.
                        if (oCurrentContext.Request.Headers.ContainsKey(part[j]))
                        {
                            oCurrentContext.Request.Headers.Remove(part[j]);
                        }
                        oCurrentContext.Request.Headers.Add(part[j], part[j + 1]);

                    }
                    else if (args1.GetType().ToString() == "System.Net.HttpWebRequest" && j + 1 < part.Length)
                    {
                        System.Net.HttpWebRequest p_hr_mssg = (System.Net.HttpWebRequest)args1;
                        // WebHeaderCollection.Get returns null for an absent header. Removal
                        // happens only when a non-empty value is present, because Add would
                        // otherwise append the new value to the old one.
                        if (!string.IsNullOrEmpty(p_hr_mssg.Headers.Get(part[j])))
                            p_hr_mssg.Headers.Remove(part[j]);
                        p_hr_mssg.Headers.Add(part[j], part[j + 1]);
                    }
                    else if (args1.GetType().ToString() == "System.Net.WebRequest" && j + 1 < part.Length)
                    {
                        System.Net.HttpWebRequest p_hr_mssg = (System.Net.HttpWebRequest)args1;
                        if (!string.IsNullOrEmpty(p_hr_mssg.Headers.Get(part[j])))
                            p_hr_mssg.Headers.Remove(part[j]);
                        p_hr_mssg.Headers.Add(part[j], part[j + 1]);
                    }
                }

            }
        }

        /// <summary>
        /// Caches the native backend-name setting in the same way as getLogLevel, with -1 meaning
        /// "not read yet".
        /// </summary>
        internal static int get_configBackendName()
        {
            if (configBackendName == -1)
            {
                configBackendName = NativeMethodsWrapper.get_configBEName();
            }
            return configBackendName;
        }

        /// <summary>
        /// Looks for the native per-thread data pointer. It first checks the "TLSDATA" slot of
        /// CallContext and, if that gives zero, asks the native bridge. A non-zero result from the
        /// first source ends the search. If an exception occurs, it logs the following at level 0:
        /// the pointer found so far in hex, the managed thread id, the caller-supplied method name,
        /// the message, and the line of the first stack frame. It then returns that pointer.
        /// Callers must treat IntPtr.Zero as "not found".
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public static nint getTlsData_from_Bridge_Context_Items(string p_MethodName)
        {
            nint v_tlsData = System.IntPtr.Zero;
            try
            {
                if (CallContext.GetData("TLSDATA") != null)
                {
                    v_tlsData = (IntPtr)CallContext.GetData("TLSDATA");
                }
                if (v_tlsData == System.IntPtr.Zero)
                {
                    v_tlsData = NativeMethodsWrapper.getTlsData_Bridge();
                    if (v_tlsData == System.IntPtr.Zero)
                    {
                        HttpContext httpcontext = null;
                        if (httpcontext != null && httpcontext.Items != null && httpcontext.Items.ContainsKey(ND_TX_DATA))
                        {
                            v_tlsData = (IntPtr)httpcontext.Items[ND_TX_DATA];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace st = new System.Diagnostics.StackTrace(e, true);
                StackFrame frame = st.GetFrame(0);
                // GetFileLineNumber gives 0 when the stack frame carries no line information.
                int fileNumber = frame.GetFileLineNumber();
                Log(0, "Exception Occurred: returning v_tlsData as: [" + v_tlsData.ToString("X") + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] " + p_MethodName + " - " + e.Message + "---line no=" + fileNumber);
                return v_tlsData;
            }
            return v_tlsData;
        }

        /// <summary>
        /// Builds the backend name for an HttpClient request. A relative request URI is resolved
        /// against the client's BaseAddress. With no BaseAddress, a null request or URI, or any
        /// exception, the result is the fixed "http|NA|NA|NA". With a configure_backend_name of 0
        /// or less, the result has the form scheme|host|port|full URI.
        /// </summary>
        internal static string getBackendNameForHttpClient(HttpClient httpClient, HttpRequestMessage hreq, int configure_backend_name)
        {
            try
            {
                if (hreq == null || hreq.RequestUri == null)
                    return "http|NA|NA|NA";

                // Handle absolute and relative URIs
                Uri fullUri = hreq.RequestUri;
                if (!fullUri.IsAbsoluteUri)
                {
                    // Only works if httpClient.BaseAddress is set
                    if (httpClient?.BaseAddress != null)
                    {
                        fullUri = new Uri(httpClient.BaseAddress, fullUri);
                    }
                    else
                    {
                        return "http|NA|NA|NA";
                    }
                }

                var uri = fullUri;
                string scheme = uri.Scheme;
                string host = uri.Host;
                // A default port is shown as NA. For scheme http and host svc, port 80 gives
                // "http|svc|NA|…", while port 8080 gives "http|svc|8080|…".
                int port = uri.IsDefaultPort ? -1 : uri.Port;

                string ND_BE_NAME = 
                    $"{scheme}|{host}|{(port == -1 ? "NA" : port.ToString())}|{fullUri.ToString()}";
                if (configure_backend_name > 0)
                {
                    // The segments come from the resolved URI, so a relative request URI works too.
                    var segments = fullUri.Segments;
                    if (segments.Length == 0) return ND_BE_NAME;

                    int segmentsToTake = Math.Min(configure_backend_name, segments.Length);
                    var path = string.Concat(segments.Take(segmentsToTake));
                    return $"{scheme}://{host}{path}";
                }

                return ND_BE_NAME;
            }
            catch
            {
                return "http|NA|NA|NA";
            }
        }



        /// <summary>
        /// Handler variant of the same naming. It works from the request URI as given, without
        /// resolving it against a base address. For a relative URI, reading Host throws; like any
        /// other exception here, this is logged at level 0 and ends in "http|NA|NA|NA".
        /// </summary>
        internal static string getBackendNameForHttpClientHandler(HttpRequestMessage hreq, int configure_backend_name)
        {           
            try
            {
                if (hreq == null || hreq.RequestUri == null)
                {
                    Log(0, "hreq or hreq.RequestUri null");
                    return "http|NA|NA|NA";
                }

                // Extract urldata from the Url
                string urlstring = hreq.RequestUri.OriginalString;

                if (urlstring == null)
                {
                    Log(0, "urlstring is null");
                    return "http|NA|NA|NA";
                }

                string ND_BE_NAME = "";
                string host = hreq.RequestUri.Host;
                string subdir = "NA";
                string formatted_BE_NAME = null;
                if (host == null)
                {
                    return "http|NA|NA|NA";
                }
                string port = null;
                // The protocol is the original text before the first ':'. With no ':', IndexOf
                // gives -1, Substring throws, and the catch returns the fixed fallback.
                string protocol = urlstring.Substring(0, urlstring.IndexOf(":"));
                if (protocol != null)
                {
                    ND_BE_NAME = protocol + "://" + host;
                    // When StrRChr returns a piece of the host, the host is cut before its last
                    // ':'. The returned piece, minus its first character, is parsed with
                    // Convert.ToInt32 as the third field. Otherwise the third field is NA.
                    port = StringFunctions.StrRChr(host, ':');
                    if (port != null)
                    {
                        int portIndex = host.LastIndexOf(':');
                        host = host.Substring(0, portIndex);
                        formatted_BE_NAME = string.Format("{0}|{1}|{2}|{3:D}", protocol, host, Convert.ToInt32(port.Substring(1)), urlstring);
                    }
                    else
                    {
                        port = StringFunctions.StrChr(host, '/');
                        formatted_BE_NAME = string.Format("{0}|{1}|NA|{2:D}", protocol, host, urlstring);
                    }
                    if (configure_backend_name == 0)
                    {
                        return formatted_BE_NAME;
                    }
                    string[] newString = hreq.RequestUri.Segments;
                    int count = newString.Length;
                    string temp_BE_NAME = newString[0];

                    // Segment 0 is always taken, then further segments up to
                    // configure_backend_name in total, capped at the segment count. With segments
                    // "/", "a/", "b": a setting of 2 gives "/a/", and a negative setting runs no
                    // loop and leaves only "/".
                    if (configure_backend_name <= count)
                    {
                        for (int i = 1; i < configure_backend_name; i++)
                            temp_BE_NAME += newString[i];
                    }
                    else
                    {
                        for (int i = 1; i < count; i++)
                            temp_BE_NAME += newString[i];
                    }
                    // ND_BE_NAME was built from the host before the port split above, so this
                    // result keeps the host exactly as the URI reported it.
                    ND_BE_NAME += temp_BE_NAME;
                    return ND_BE_NAME;
                }
                return "http|NA|NA|NA";
            }
            catch (Exception e)
            {
                Log(0, "Exception Log Message = " + e.Message);
                return "http|NA|NA|NA";
            }
        }

        /// <summary>
        /// Builds the backend name for an HttpWebRequest. The host comes from hreq.Address, while
        /// the URL text and segments come from RequestUri. The fourth field is everything after the
        /// first "//", so a URL of http scheme, host svc and path /a/b gives "http|svc|NA|svc/a/b".
        /// There is no catch here, so a URL with no ':' makes Substring throw to the caller.
        /// </summary>
        internal static string getBackendName(HttpWebRequest hreq, int configure_backend_name)
        {
            // Extract urldata from the Url
            string urlstring = hreq.RequestUri.OriginalString;
            string ND_BE_NAME = "UnknownBackEnd";
            if (urlstring == null)
            {
                return ND_BE_NAME;
            }

            string fullurl = "";
            string host = hreq.Address.Host;
            string subdir = "NA";
            // If "//" is missing, IndexOf gives -1, and subdir then starts at index 1 of the URL
            // text.
            subdir = urlstring.Substring(urlstring.IndexOf("//") + 2);
            if (host == null)
            {
                return ND_BE_NAME;
            }
            string port = null;
            string protocol = urlstring.Substring(0, urlstring.IndexOf(":"));
            if (protocol != null)
            {
                fullurl = protocol + "://" + host;
                port = StringFunctions.StrRChr(host, ':');

                if (port != null)
                {
                    int portIndex = host.LastIndexOf(':');
                    host = host.Substring(0, portIndex);
                    ND_BE_NAME = string.Format("{0}|{1}|{2}|{3:D}", protocol, host, Convert.ToInt32(port.Substring(1)), subdir);
                }
                else
                {
                    port = StringFunctions.StrChr(host, '/');
                    ND_BE_NAME = string.Format("{0}|{1}|NA|{2:D}", protocol, host, subdir);
                }
                if (configure_backend_name == 0)
                {
                    return ND_BE_NAME;
                }
                string[] newString = hreq.RequestUri.Segments;
                int count = newString.Length;
                string temp_BE_NAME = newString[0];

                if (configure_backend_name <= count)
                {
                    for (int i = 1; i < configure_backend_name; i++)
                        temp_BE_NAME += newString[i];
                }
                else
                {
                    for (int i = 1; i < count; i++)
                        temp_BE_NAME += newString[i];
                }
                fullurl += temp_BE_NAME;
                return fullurl;
            }
            else
            {
                return ND_BE_NAME;
            }
        }

        /// <summary>
        /// Turns an SQL connection string into an 11-field name:
        /// protocol|host|port|sid|database|dbServer|user|passwd|schema|username|serviceName. A null
        /// input stores and returns "UnknownBackEnd". Fields not found in the input stay NA. Sid,
        /// dbServer, user, passwd and schema are never read from the input, so they always come out
        /// as NA.
        /// </summary>
        internal static string getBackendNameForSql(string get_backend_name)
        {
            string ND_BE_NAME = "UnknownBackEnd";
            if (get_backend_name == null)
            {
                ProfilerHelper.ND_BE_NAME = ND_BE_NAME;
                return ProfilerHelper.ND_BE_NAME;
            }
            // Protocol|IP|Port|Service_Name|Database|Server|User|Passwd|Schema|Username|"SERVICE_NAME"
            string host = "NA";
            string port = "NA";
            string protocol = "NA";
            string serviceName = "NA";
            string username = "NA";
            string server = "NA";
            string database = "NA";
            string sid = "NA";
            string passwd = "NA";
            string schema = "NA";
            string dbServer = "NA";
            string user = "NA";
            // Each ';' entry is assigned to a field by keyword. The upper-cased whole entry, value
            // included, is tested, and the first match wins in this order: PROTOCOL, HOST, PORT,
            // SERVICE_NAME, an entry starting with SERVER, DATABASE/DATA SOURCE/INITIAL CATALOG,
            // and USER ID/UID/USERNAME. Entries are not trimmed, so taken values keep any spaces
            // after "=".
            string[] value_arr = get_backend_name.Split(';');

            for (int i = 0; i < value_arr.Length; i++)
            {
                if (value_arr[i].ToUpper().Contains("PROTOCOL"))
                {
                    protocol = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                }
                else if (value_arr[i].ToUpper().Contains("HOST"))
                {
                    host = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                    int idx;

                    // Handles a "host,port" value with an optional "protocol:" prefix. For
                    // example, "tcp:db01,1433" gives protocol tcp, host db01 and port 1433.
                    // Without a comma, the whole value after "=" is kept as the host.
                    if ((idx = host.IndexOf(',')) > -1)
                    {
                        port = host.Substring(idx + 1);
                        string str = host.Substring(0, idx);

                        if ((idx = str.IndexOf(':')) > -1)
                        {
                            host = str.Substring(idx + 1);
                            protocol = str.Substring(0, idx);
                        }
                        else
                            host = str;
                    }
                }
                else if (value_arr[i].ToUpper().Contains("PORT"))
                {
                    port = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                }
                else if (value_arr[i].ToUpper().Contains("SERVICE_NAME"))
                {
                    serviceName = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                }
                else if (value_arr[i].ToUpper().Trim().StartsWith("SERVER"))
                {
                    server = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                    // servername and port or servername and protocol e.g:- tcp:ServerName,<PortNumber>, or, tcp:ServerName where 'tcp' is protocol
                    string str;
                    int idx;
                    int k;
                    // Same split for a Server value. "tcp:db01,1433" sets port 1433, and the text
                    // before the comma gives protocol tcp and host db01.
                    if ((idx = server.IndexOf(',')) > -1)
                    {
                        port = server.Substring(idx + 1);
                        str = server.Substring(0, idx);

                        if ((k = str.IndexOf(':')) > -1)
                        {
                            host = str.Substring(k + 1);
                            protocol = str.Substring(0, k);
                        }
                        else
                            host = str;
                    }
                    else if ((idx = server.IndexOf('\\')) > -1 && idx < server.Length - 1 && server[idx + 1] == '\\')
                    {
                        string str1 = server.Substring(idx + 2, server.Length - idx - 2);
                        bool isPipe = str1.Contains("\\pipe\\");

                        if (isPipe)
                        {
                            string[] pipeStr = str1.Split('\\');

                            //Here for remote access('.' as serverName) the server is actually not a ServerName and we are not parsing it anywhere as it is not useful for NDE.
                            if (string.CompareOrdinal(pipeStr[0], ".") == 0)
                            {
                                host = System.Environment.MachineName;
                            }
                            else
                            {
                                host = pipeStr[0];

                            }
                        }
                        else
                        {
                            str = server.Substring(0, idx);
                            if ((k = str.IndexOf(':')) > -1)
                            {
                                host = str.Substring(k + 1);
                                protocol = str.Substring(0, k);
                            }
                            else if ((k = str.IndexOf('(')) > -1)
                            {
                                host = str.Replace("(", "").Replace(")", "");
                            }
                            else
                                host = str;
                        }
                    }

                    else if ((idx = server.IndexOf('\\')) > -1)
                    {
                        str = server.Substring(0, idx);
                        if ((k = str.IndexOf(':')) > -1)
                        {
                            host = str.Substring(k + 1);
                            protocol = str.Substring(0, k);

                        }
                        else
                            host = str;
                    }

                    //Here for remote access('.' as serverName) the serverName is actually not a ServerName and we are not parsing it anywhere as it is not useful for NDE.
                    if (string.CompareOrdinal(host, ".") == 0)
                    {
                        host = System.Environment.MachineName;
                    }
                }
                else if (value_arr[i].ToUpper().Contains("DATABASE") || value_arr[i].ToUpper().Contains("DATA SOURCE") || value_arr[i].ToUpper().Contains("INITIAL CATALOG"))
                {
                    // "Data Source" entries land in this branch, not in the Server branch, so
                    // "Data Source=db01" fills database and leaves host as NA.
                    database = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                    // A database value that starts with a dot, such as "." or ".\\SQLEXPRESS", is
                    // taken as a local host marker and sets the host to the machine name.
                    if (value_arr[i].Substring(value_arr[i].IndexOf("=") + 1).Trim().StartsWith("."))
                    {
                        host = System.Environment.MachineName;
                    }
                    else if (value_arr[i].ToUpper().Contains("INITIAL CATALOG"))
                    {
                        database = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                    }
                }
                else if (value_arr[i].ToUpper().Contains("USER ID") || value_arr[i].ToUpper().Contains("UID") || value_arr[i].ToUpper().Contains("USERNAME"))
                { 
                    username = value_arr[i].Substring(value_arr[i].IndexOf("=") + 1);
                }
            }
            // A parsed host takes precedence for the second field; if none was found, the raw
            // Server value, or NA, is used. For example,
            // "Server=tcp:db01,1433;Database=Orders;User Id=app" gives
            // "tcp|db01|1433|NA|Orders|NA|NA|NA|NA|app|NA".
            if (host != "NA")
            {
                ND_BE_NAME = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}", protocol, host, port, sid, database, dbServer, user, passwd, schema, username, serviceName);
            }
            else
            {
                ND_BE_NAME = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}", protocol, server, port, sid, database, dbServer, user, passwd, schema, username, serviceName);
            }

            // The static field keeps the name as built, while the returned copy has commas turned
            // into underscores, so the two differ whenever the name contains a comma.
            ProfilerHelper.ND_BE_NAME = ND_BE_NAME;
            return ProfilerHelper.ND_BE_NAME.Replace(',', '_');
        }
        internal static string getConnectionStringForMQ(string get_connection_string)
        {
            string ND_BE_NAME = "connection_string";
            if (get_connection_string == null)
            {
                ProfilerHelper.ND_BE_NAME = ND_BE_NAME;
                return ProfilerHelper.ND_BE_NAME;
            }
            // Protocol|IP|Port|Service_Name|Database|Server|User|Passwd|Schema|Username|"SERVICE_NAME"
            string host = "NA";
            string port = "NA";
            string protocol = "NA";
            string serviceName = "NA";
            string username = "NA";
            string server = "NA";
            string database = "NA";
            string sid = "NA";
            string passwd = "NA";
            string schema = "NA";

            string[] value_arr = get_connection_string.Split(',');
            string checkvalue = value_arr[1];
            string[] server_value_arr = checkvalue.Split(':');
            protocol = server_value_arr[0];
            string host_value_arr = server_value_arr[1];
            string port_value_arr = server_value_arr[2];
            char[] MyChar = { '/', ')' };
            host = host_value_arr.Trim(MyChar);
            port = port_value_arr.Trim(MyChar);

            // All fields except protocol, host and port stay NA, and the NA username appears in
            // both the seventh and the tenth slot.
            ND_BE_NAME = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}", protocol, host, port, sid, database, server, username, passwd, schema, username, serviceName);
            ProfilerHelper.ND_BE_NAME = ND_BE_NAME;
            return ProfilerHelper.ND_BE_NAME.Replace(',', '_');
        }

        /// <summary>
        /// Reads an Oracle connection string. Entries are split on ';' and then on ')', so each
        /// fragment ends with at most one "KEY=value" pair, possibly preceded by outer "KEY=("
        /// openers. Fields set to null here render as empty slots in the result, unlike the NA
        /// defaults.
        /// </summary>
        internal static string getBackendNameForOracle(string get_oracle_backendName)
        {
            string ND_BE_NAME = "UnknownBackEnd";
            if (get_oracle_backendName == null)
            {
                ProfilerHelper.ND_BE_NAME = ND_BE_NAME;
                return ProfilerHelper.ND_BE_NAME;
            }
            string host = "NA";
            string port = "NA";
            string protocol = "NA";
            string sid = "NA";
            string username = null;
            string database = null;
            string serviceName = null;
            string schema = "NA";
            string user = "NA";
            string passwd = "NA";
            string ssl = "NA";

            string[] value_arr = get_oracle_backendName.Split(';');
            for (int i = 0; i < value_arr.Length; i++)
            {
                string[] parse_value_arr = value_arr[i].Split(')');
                for (int j = 0; j < parse_value_arr.Length; j++)
                {
                    if (parse_value_arr[j].ToUpper().Contains("PROTOCOL"))
                    {
                        // LastIndexOf skips the outer openers. For example, "Data
                        // Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP" yields "TCP", and because
                        // the PROTOCOL test comes first, such a fragment never fills database.
                        protocol = parse_value_arr[j].Substring(parse_value_arr[j].LastIndexOf("=") + 1);
                    }
                    else if (parse_value_arr[j].ToUpper().Contains("HOST"))
                    {
                        // The host is upper-cased. The index is found in the original text, which
                        // gives the same position for ASCII values.
                        host = parse_value_arr[j].ToUpper().Substring(parse_value_arr[j].IndexOf("=") + 1);
                    }
                    else if (parse_value_arr[j].ToUpper().Contains("PORT"))
                    {
                        port = parse_value_arr[j].Substring(parse_value_arr[j].IndexOf("=") + 1);
                    }
                    else if (parse_value_arr[j].ToUpper().Contains("SERVICE_NAME"))
                    {
                        serviceName = parse_value_arr[j].Substring(parse_value_arr[j].LastIndexOf("=") + 1);
                    }
                    else if (parse_value_arr[j].ToUpper().Contains("DATABASE") || parse_value_arr[j].ToUpper().Contains("DATA SOURCE"))
                    {
                        database = parse_value_arr[j].Substring(parse_value_arr[j].IndexOf("=") + 1);
                    }
                    else if (parse_value_arr[j].ToUpper().Contains("USER ID") || parse_value_arr[j].ToUpper().Contains("UID"))
                    {
                        username = parse_value_arr[j].Substring(parse_value_arr[j].IndexOf("=") + 1);
                    }
                }
            }
            // Example: "Data
            // Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db01)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=orcl)));User
            // Id=app" gives protocol TCP, host DB01, port 1521, service orcl, username app and a
            // null database. The result is "TCP|DB01|1521|NA||NA|NA|NA|NA|app|orcl".
            ND_BE_NAME = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}", protocol, host, port, schema, database, sid, user, passwd, ssl, username, serviceName);
            // Dots and underscores are written as character references, so a host of "db.local" is
            // stored as "db&#46;local"; the stored and returned values are the same.
            ProfilerHelper.ND_BE_NAME = ND_BE_NAME.Replace(".", "&#46;").Replace("_", "&#95;");
            return ProfilerHelper.ND_BE_NAME;
        }
    }
}
