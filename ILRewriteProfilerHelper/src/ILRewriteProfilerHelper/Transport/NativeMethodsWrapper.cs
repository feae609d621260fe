/*
 * Fronts NativeMethods and picks a transport once per process from
 * QUALATRA_APP_AGENT_SERVERLESS_MODE. In mode 0 each call goes straight to its native method. In
 * any nonzero mode, flow, method and header-capture events go to one shared UDPclass, the current
 * flow id lives in an AsyncLocal, and ended flows are marked in a dictionary. In that mode,
 * header, cookie and sequence queries return zero or an empty string, and log-message and
 * stack-trace-detail sends do nothing. A flow runs startFP_BridgeCore, then SendToNDC events
 * carrying its id, then endFP_Bridge, then freeTLSData, and exceptions from the UDP sends are
 * swallowed.
 */
using System.Security;
using System.Runtime.InteropServices;
using ILRewriteProfilerHelper.Native;
using System.Collections.Concurrent;
using System;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;

namespace ILRewriteProfilerHelper.Transport
{
    public static class NativeMethodsWrapper
    {
        /// <summary>
        /// Created at most once, under s_udpInitLock, and shared by every flow and thread.
        /// </summary>
        private static UDPclass s_udp;

        // Resolves QUALATRA_APP_AGENT_SERVERLESS_MODE once. Accepts 0=tcp, 1=udp,
        // 2=tcp_udp; also tolerates the pre-existing boolean truthy/falsy strings.
        private static readonly Lazy<int> s_udpMode = new Lazy<int>(() =>
        {
            // Read only on the first use of UdpMode. Lazy's default thread-safe mode runs this
            // once, so later changes to the variable have no effect. Examples: "5" gives 2, "-3"
            // gives 0, " UDP " gives 1, "yes" gives 1.
            string value = Environment.GetEnvironmentVariable("QUALATRA_APP_AGENT_SERVERLESS_MODE");
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            value = value.Trim();
            if (int.TryParse(value, out int numeric))
            {
                if (numeric < 0) return 0;
                if (numeric > 2) return 2;
                return numeric;
            }

            string s = value.ToLowerInvariant();
            if (s == "tcp") return 0;
            if (s == "udp") return 1;
            if (s == "tcpudp" || s == "tcp-udp" || s == "udp_tcp" || s == "udp+tcp" || s == "tcp+udp")
                return 2;
            // Legacy boolean string: "true" = UDP, "false" = TCP; anything else falls back to UDP.
            if (s == "true") return 1;
            if (s == "false") return 0;
            return 1;
        });

        private static int UdpMode { get => s_udpMode.Value; }

        /// <summary>
        /// Modes 1 and 2 both count as UDP; nothing in this class treats 2 differently from 1.
        /// </summary>
        private static bool UseUdp { get => UdpMode != 0; }

        private static readonly object s_udpInitLock = new object();
        /// <summary>
        /// Keyed by finfo. A failed lookup stores an empty string, so that lookup is never retried.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, string> s_methodNameCache = new ConcurrentDictionary<ulong, string>();

        // In UDP mode the current flow's id is kept per async context: it is set
        // in startFP_BridgeCore, read by getTlsData_Bridge and cleared by
        // freeTLSData. AsyncLocal so concurrent requests keep their own id.
        private static readonly AsyncLocal<IntPtr> s_udpTlsData = new AsyncLocal<IntPtr>();

        /// <summary>
        /// Starts from the current UTC ticks and is raised atomically once for each new flow id.
        /// </summary>
        private static long s_flowIdCounter = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Only the presence of a key matters: endFP_Bridge adds the flow id, getEndfpFlag tests
        /// for it and freeTLSData removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, byte> s_udpEndFpFlag = new ConcurrentDictionary<IntPtr, byte>();

        /// <summary>
        /// Allocated once and never freed. getpropogationheader_Bridge returns this same buffer in
        /// UDP mode, where freePtr_Bridge does nothing, so a caller freeing the result does not
        /// release it.
        /// </summary>
        private static readonly IntPtr s_emptyAnsi = Marshal.StringToHGlobalAnsi("");

        /// <summary>
        /// Double-checked creation: the lock is taken only while s_udp is still null.
        /// startudpclient is called outside the lock on every use, in both branches.
        /// </summary>
        private static void EnsureUdpStarted()
        {
            if (s_udp != null)
            {
                s_udp.startudpclient();
            }
            else
            {
                lock (s_udpInitLock)
                {
                    if (s_udp == null)
                    {
                        string appName;
                        // If reading the process name throws, "unknown" is used instead.
                        try { appName = Process.GetCurrentProcess().ProcessName; }
                        catch { appName = "unknown"; }
                        s_udp = new UDPclass(appName);
                    }
                }
                s_udp.startudpclient();
            }
        }

        private static string GetMethodName(ulong finfo)
        {
            // GetOrAdd may run the factory more than once when threads race on a new finfo, but
            // only one result is stored.
            return s_methodNameCache.GetOrAdd(finfo, f =>
            {
                try
                {
                    IntPtr namePtr = NativeMethods.getName(f);
                    return Marshal.PtrToStringAnsi(namePtr) ?? "";
                }
                catch
                {
                    return "";
                }
            });
        }

        /// <summary>
        /// Mixes the time, a counter and the thread id; the result is not checked against ids
        /// already in use. Example: ticks 100, counter 5 and thread 1 give 200 ^ 40 ^ 1 = 225.
        /// </summary>
        private static IntPtr GenerateFlowId()
        {
            long c = Interlocked.Increment(ref s_flowIdCounter);
            long t = DateTime.UtcNow.Ticks;
            int th = 0;
            try { th = Thread.CurrentThread.ManagedThreadId; } catch { }
            long b = (t << 1) ^ (c << 3) ^ th;
            if (IntPtr.Size == 4) b = (int)b; // a 32-bit IntPtr holds only the low 32 bits
            if (b == 0) b = 1; // never return a NULL (0) identity
            return new IntPtr(b);
        }

        /// <summary>
        /// This method and the other plain forwards down to SendStackTraceData always call the
        /// native library, whatever the mode.
        /// </summary>
        [SecuritySafeCritical]
        public static int isCallOut([In] ulong finfo) => NativeMethods.isCallOut(finfo);

        [SecuritySafeCritical]
        public static int getArgsPosForCustomLog([In] string methodName) => NativeMethods.getArgsPosForCustomLog(methodName);

        [SecuritySafeCritical]
        public static IntPtr getName([In] ulong finfo) => NativeMethods.getName(finfo);

        [SecuritySafeCritical]
        public static void Log(int level, string logStr, string file, int line, string funcName) => NativeMethods.Log(level, logStr, file, line, funcName);

        [SecuritySafeCritical]
        public static int getLogLevel() => NativeMethods.getLogLevel();

        [SecuritySafeCritical]
        public static int get_configBEName() => NativeMethods.get_configBEName();

        [SecuritySafeCritical]
        public static int getHttpReqCaptureFlag() => NativeMethods.getHttpReqCaptureFlag();

        [SecuritySafeCritical]
        public static int getHttpRespCaptureFlag() => NativeMethods.getHttpRespCaptureFlag();

        [SecuritySafeCritical]
        public static int enableNFNDFlag() => NativeMethods.enableNFNDFlag();

        [SecuritySafeCritical]
        public static int enableNVNDFlag() => NativeMethods.enableNVNDFlag();

        [SecuritySafeCritical]
        public static int enableDBBackendName_Bidge() => NativeMethods.enableDBBackendName_Bidge();

        [SecuritySafeCritical]
        public static IntPtr getNDSessionCookieName_Bridge() => NativeMethods.getNDSessionCookieName_Bridge();

        [SecuritySafeCritical]
        public static IntPtr getNVSessionCookieName_Bridge() => NativeMethods.getNVSessionCookieName_Bridge();

        [SecuritySafeCritical]
        public static IntPtr getCorrelationIdHeaderBridge() => NativeMethods.getCorrelationIdHeaderBridge();

        [SecuritySafeCritical]
        public static bool SendStackTraceData([In] string stacktrace) => NativeMethods.SendStackTraceData(stacktrace);

        [SecuritySafeCritical]
        public static IntPtr getTlsData_Bridge()
        {
            if (!UseUdp)
            {
                return NativeMethods.getTlsData_Bridge();
            }
            // IntPtr.Zero when no flow was started in this async context.
            return s_udpTlsData.Value;
        }

        [SecuritySafeCritical]
        public static void setTlsData_Bridge([In] IntPtr tlsData)
        {
            if (!UseUdp)
            {
                NativeMethods.setTlsData_Bridge(tlsData);
            }
            else
            {
                // The value reaches only the current async context and the contexts it later
                // starts, not its caller.
                s_udpTlsData.Value = tlsData;
            }
        }

        [SecuritySafeCritical]
        public static IntPtr startFP_BridgeCore(string fpStr, string urlStr, string btStr, string NDCookie, string NVCookie, string corrId, long qtime, long startTime, ref int inandout)
        {
            if (!UseUdp)
            {
                return NativeMethods.startFP_BridgeCore(fpStr, urlStr, btStr, NDCookie, NVCookie, corrId, qtime, startTime, ref inandout);
            }

            // In UDP mode inandout is always 0, and the id is both stored for this context and
            // returned; the id is returned even if the send fails.
            EnsureUdpStarted();
            inandout = 0;
            // Allocate the flow identity here so it can travel with the request.
            // The value is not used as a pointer by the C# agent.
            IntPtr flowId = GenerateFlowId();
            setTlsData_Bridge(flowId);
            try
            {
                s_udp.transactionstartfunction(fpStr, urlStr, btStr, NDCookie, NVCookie, corrId, qtime, startTime, "startFP", flowId);
            }
            catch { }
            return flowId;
        }

        [SecuritySafeCritical]
        public static IntPtr SendToNDC_Bridge([In] IntPtr tlsData, [In] ulong finfo, int eventType, string urlStr, int statuscode, long methodWallTime, ulong threadId, int isCallOutDone, string RequestNotificationPhase, string DBQueryParam, long methodStartTime, string backendName, ref int inandout, int callout, int hashCode)
        {
            if (!UseUdp)
            {
                return NativeMethods.SendToNDC_Bridge(tlsData, finfo, eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, backendName, ref inandout, callout, hashCode);
            }

            EnsureUdpStarted();
            // Because inandout is zeroed, QualatraCallouts never sees an injected fault in UDP
            // mode.
            inandout = 0;
            try
            {
                string methodName = GetMethodName(finfo);
                int uniqueId = (int)finfo; // preserve legacy uniqId = low 32 bits
                // Example: a start of 1000 and a wall time of 250 give an end of 1250; a start of
                // 0 or less gives 0.
                long endTime = methodStartTime > 0 ? methodStartTime + methodWallTime : 0;
                s_udp.methodentryexitfunction(tlsData, finfo, eventType, urlStr, statuscode, methodWallTime, threadId,
                    isCallOutDone, RequestNotificationPhase, DBQueryParam, methodName, uniqueId, statuscode, endTime,
                    hashCode, 0);
            }
            catch { }
            return IntPtr.Zero;
        }

        [SecuritySafeCritical]
        public static IntPtr SendToNDC_BridgeCore([In] IntPtr tlsData, [In] ulong finfo, int eventType, string urlStr, int statuscode, long methodWallTime, ulong threadId, int isCallOutDone, string RequestNotificationPhase, string DBQueryParam, long methodStartTime, int hashCode, int isAsynCall)
        {
            if (!UseUdp)
            {
                return NativeMethods.SendToNDC_BridgeCore(tlsData, finfo, eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, hashCode, isAsynCall);
            }

            EnsureUdpStarted();
            try
            {
                string methodName = GetMethodName(finfo);
                int uniqueId = (int)finfo;
                // Unlike SendToNDC_Bridge, a start of 0 or less is passed through as the end time,
                // so -5 stays -5.
                long endTime = methodStartTime > 0 ? methodStartTime + methodWallTime : methodStartTime;
                // isAsynCall is passed through unchanged, so completion records from
                // QualatraCallouts carry 2.
                s_udp.methodentryexitfunction(tlsData, finfo, eventType, urlStr, statuscode, methodWallTime, threadId,
                    isCallOutDone, RequestNotificationPhase, DBQueryParam, methodName, uniqueId, statuscode, endTime,
                    hashCode, isAsynCall);
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// sequence_number is sent only in native mode; the UDP path drops it.
        /// </summary>
        [SecuritySafeCritical]
        public static IntPtr SendToNDC_BridgeCore_HTTP([In] IntPtr tlsData, [In] ulong finfo, int eventType, string urlStr, int statuscode, long methodWallTime, ulong threadId, int isCallOutDone, string RequestNotificationPhase, string DBQueryParam, long methodStartTime, int hashCode, long sequence_number, int isAsynCall)
        {
            if (!UseUdp)
            {
                return NativeMethods.SendToNDC_BridgeCore_HTTP(tlsData, finfo, eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, hashCode, sequence_number, isAsynCall);
            }

            // HTTP event: same payload path as SendToNDC_BridgeCore.
            return SendToNDC_BridgeCore(tlsData, finfo, eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, hashCode, isAsynCall);
        }

        [SecuritySafeCritical]
        public static void CaptureHttpReqRespHeaders([In] IntPtr tlsData, string buffer, string type, int statusCode)
        {
            if (!UseUdp)
            {
                NativeMethods.CaptureHttpReqRespHeaders(tlsData, buffer, type, statusCode);
            }
            else
            {
                EnsureUdpStarted();
                try
                {
                    // UDP capture sends the fixed tag "CaptureHttpReqRespHeaders" and empty or
                    // zero values for the remaining fields.
                    s_udp.capturereqrespfunction(tlsData, buffer, type, statusCode, "CaptureHttpReqRespHeaders", "", "", "", 0, 0);
                }
                catch { }
            }
        }

        [SecuritySafeCritical]
        public static IntPtr endFP_Bridge([In] IntPtr tlsData, [In] ulong finfo, int statusCode, long fpEndTime)
        {
            if (!UseUdp)
            {
                return NativeMethods.endFP_Bridge(tlsData, finfo, statusCode, fpEndTime);
            }

            EnsureUdpStarted();
            try
            {
                string methodName = GetMethodName(finfo);
                // The end flag below is set only when this send does not throw, so after a failed
                // end getEndfpFlag still returns 0.
                s_udp.transactionendfunction(tlsData, finfo, statusCode, fpEndTime, methodName);
                // Mark the flow complete so getEndfpFlag reports it ended.
                s_udpEndFpFlag[tlsData] = 1;
            }
            catch { }
            return IntPtr.Zero;
        }

        [SecuritySafeCritical]
        public static int getEndfpFlag([In] IntPtr tlsData)
        {
            if (!UseUdp)
            {
                return NativeMethods.getEndfpFlag(tlsData);
            }
            // Returns 1 once endFP_Bridge has marked this id, until freeTLSData removes it.
            return s_udpEndFpFlag.ContainsKey(tlsData) ? 1 : 0;
        }

        [SecuritySafeCritical]
        public static void freeTLSData([In] IntPtr tlsData)
        {
            if (!UseUdp)
            {
                NativeMethods.freeTLSData(tlsData);
            }
            else
            {
                // TryRemove on an unknown id does nothing. The AsyncLocal is cleared only when it
                // holds this same id, so freeing another flow's id leaves the current one in
                // place.
                s_udpEndFpFlag.TryRemove(tlsData, out _);
                // Clear the current flow id once this flow is freed.
                if (s_udpTlsData.Value == tlsData)
                {
                    s_udpTlsData.Value = IntPtr.Zero;
                }
            }
        }

        [SecuritySafeCritical]
        public static IntPtr getpropogationheader_Bridge([In] IntPtr tlsData)
        {
            if (!UseUdp)
            {
                return NativeMethods.getpropogationheader_Bridge(tlsData);
            }
            // Every UDP caller gets the same shared buffer, which holds an empty string.
            return s_emptyAnsi;
        }

        [SecuritySafeCritical]
        public static IntPtr getCallOutInfoHeader([In] IntPtr tlsData, [In] string backendName, ref long seq_number)
        {
            if (!UseUdp)
            {
                return NativeMethods.getCallOutInfoHeader(tlsData, backendName, ref seq_number);
            }
            // UDP mode has no callout header: the sequence is set to 0 and a zero pointer is
            // returned.
            seq_number = 0;
            return IntPtr.Zero;
        }

        [SecuritySafeCritical]
        public static IntPtr NDNF_Bridge([In] IntPtr tlsData)
        {
            if (!UseUdp)
            {
                return NativeMethods.NDNF_Bridge(tlsData);
            }
            // The NDNF, session-cookie and custom-header queries all return a zero pointer in UDP
            // mode.
            return IntPtr.Zero;
        }

        [SecuritySafeCritical]
        public static IntPtr getNDSessionCookie_Bridge([In] IntPtr tlsData, int statusCode)
        {
            if (!UseUdp)
            {
                return NativeMethods.getNDSessionCookie_Bridge(tlsData, statusCode);
            }
            return IntPtr.Zero;
        }

        [SecuritySafeCritical]
        public static IntPtr getCustomHeader_Bridge([In] IntPtr tlsData)
        {
            if (!UseUdp)
            {
                return NativeMethods.getCustomHeader_Bridge(tlsData);
            }
            return IntPtr.Zero;
        }

        [SecuritySafeCritical]
        public static void freePtr_Bridge([In] IntPtr ptr)
        {
            if (!UseUdp)
            {
                // Does nothing in UDP mode, where the getters return zero or the shared empty
                // buffer.
                NativeMethods.freePtr_Bridge(ptr);
            }
        }

        [SecuritySafeCritical]
        public static void dumpLogMessage_Bridge([In] IntPtr tlsData, [In] string logMessage)
        {
            if (!UseUdp)
            {
                // Log messages are dropped in UDP mode.
                NativeMethods.dumpLogMessage_Bridge(tlsData, logMessage);
            }
        }

        [SecuritySafeCritical]
        public static int SetenableNDNFDataTransferForPH()
        {
            if (!UseUdp)
            {
                return NativeMethods.SetenableNDNFDataTransferForPH();
            }
            // Returns 0 in UDP mode.
            return 0;
        }

        [SecuritySafeCritical]
        public static void sendStackTraceDetails([In] IntPtr tlsData, [In] string stackTrace, [In] string filerName, [In] string className, [In] string throwingClassName, [In] string message, [In] string throwingmethodName, [In] int lineNumber, [In] string ExceptionCause)
        {
            if (!UseUdp)
            {
                // Stack-trace details are dropped in UDP mode.
                NativeMethods.sendStackTraceDetails(tlsData, stackTrace, filerName, className, throwingClassName, message, throwingmethodName, lineNumber, ExceptionCause);
            }
        }

        [SecuritySafeCritical]
        public static int enableStackTraceFromPH_Bridge()
        {
            if (!UseUdp)
            {
                return NativeMethods.enableStackTraceFromPH_Bridge();
            }
            // Returns 0 in UDP mode, as SetenableNDNFDataTransferForPH does.
            return 0;
        }
    }
}
