/*
 * Binds managed code to the native library ILRewriteProfiler through P/Invoke. Each extern is
 * resolved by its own C# name as the native export when first called. Many calls pass or return
 * IntPtr values: an opaque tlsData handle handed back into later calls, and returned pointers that
 * callers must read themselves. Three Cdecl delegate types let native code call into managed code
 * once registered through the register_ functions. A managed getCallOutInfoHeader overload
 * supplies a default sequence number, and Parameter pairs an object with a 64-bit value.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Web;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using static ILRewriteProfilerHelper.Native.NativeMethods;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Plain value type: copying a Parameter copies the obj reference and the number, not the
    /// object obj refers to.
    /// </summary>
    public struct Parameter
    {  
        public Object obj;  
        public UInt64 uint64val;  
    }  
}
/**************************** Native Functions **********************************/
namespace ILRewriteProfilerHelper.Native
{
    public static class NativeMethods {
        /// <summary>
        /// Mutable static shared by all threads, starting at 0.
        /// </summary>
        public static int metricFlag = 0;

        /// <summary>
        /// No EntryPoint is given, so the method name is the export name. The library name resolves
        /// to the platform's form, for example a lib-prefixed .so on Linux. A missing library or
        /// export throws only at the first call.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int  isCallOut([In]UInt64 finfo);

        
        /// <summary>
        /// Strings use the default ANSI marshaling, which on .NET Core for Unix is UTF-8. A null
        /// string reaches native code as a null pointer.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern int getArgsPosForCustomLog([In]string methodName);
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr getpropogationheader_Bridge([In]IntPtr tlsData);

        
        /// <summary>
        /// A bool return is marshaled as a 4-byte Win32 BOOL by default, so the native side must
        /// return a 4-byte integer, with any nonzero value read as true.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern bool SendStackTraceData([In]string stacktrace); 
        
        /// <summary>
        /// Returns an unmanaged pointer, not a string; callers must convert it with Marshal
        /// themselves.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr getName([In]UInt64 finfo);

        /// <summary>
        /// seq_number is passed by reference, so native code can write a value back into the
        /// caller's long.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr getCallOutInfoHeader([In]IntPtr tlsData, [In]string backendName, ref long seq_number);

        /// <summary>
        /// The call-site wrappers take the header without its sequence number.
        /// </summary>
        public static IntPtr getCallOutInfoHeader(IntPtr tlsData, string backendName)
        {
            // Starts the sequence number at 0 and drops whatever native code writes back,
            // returning only the header pointer.
            long seq_number = 0;
            return getCallOutInfoHeader(tlsData, backendName, ref seq_number);
        }

        /// <summary>
        /// inandout travels both ways: the caller's int goes in and native code may overwrite it.
        /// Arguments are passed by position, so their order and types must match the native export
        /// exactly; a mismatch is caught neither at compile time nor at load time.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr startFP_BridgeCore(string fpStr, string urlStr, string btStr, string NDCookie, string NVCookie, string corrId, long qtime, long startTime, ref int inandout);

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr getBTHeaderName_Bridge();
    
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr endFP_Bridge([In]IntPtr tlsData, [In]UInt64 finfo, int statusCode, long fpEndTime);
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern int get_configBEName();
        
        /// <summary>
        /// Compared with SendToNDC_BridgeCore, this takes backendName, inandout by reference and
        /// callout, and has no isAsynCall. Each is a separate export bound by name.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr SendToNDC_Bridge([In]IntPtr tlsData, [In]UInt64 finfo, int eventType, string urlStr, int statuscode, long methodWallTime, UInt64 threadId, int isCallOutDone, string RequestNotificationPhase, string DBQueryParam, long methodStartTime,string backendName, ref int inandout, int callout, int hashCode);

        
        /// <summary>
        /// Cdecl fixes the convention native code must use when calling through the marshaled
        /// function pointer. Both pointers arrive raw, so the handler must read them with Marshal
        /// itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ADNativeCallback(IntPtr methodFiltersPtr, IntPtr classFiltersPtr, int methodCount, int classCount); 

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MonitorNativeCallback(int interval, int flag);
        
        /// <summary>
        /// The handler hands an unmanaged pointer back to native code, so the memory behind it must
        /// stay valid after the handler returns. A pointer into an unpinned managed array would
        /// not.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr ThreadDumpNativeCallback();

        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr SendToNDC_BridgeCore([In]IntPtr tlsData, [In]UInt64 finfo, int eventType, string urlStr, int statuscode, long methodWallTime, UInt64 threadId, int isCallOutDone, string RequestNotificationPhase, string DBQueryParam, long methodStartTime,int hashCode, int isAsynCall);


        
        /// <summary>
        /// Matches SendToNDC_BridgeCore with an extra long sequence_number placed between hashCode
        /// and isAsynCall.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern IntPtr SendToNDC_BridgeCore_HTTP([In]IntPtr tlsData, [In]UInt64 finfo, int eventType, string urlStr, int statuscode, long methodWallTime, UInt64 threadId, int isCallOutDone, string RequestNotificationPhase, string DBQueryParam, long methodStartTime,int hashCode, long sequence_number, int isAsynCall);


        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern void Log(int level, string logStr, string file, int line, string funcName);
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern int getLogLevel(); 

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern int getEndfpFlag([In]IntPtr tlsData);

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern void freeTLSData([In]IntPtr tlsData);

        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr getNDSessionCookieName_Bridge();

        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr getNVSessionCookieName_Bridge();

        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr getNDSessionCookie_Bridge([In]IntPtr tlsData, int statusCode);
        
        [DllImport("ILRewriteProfiler")]
        public static extern void freePtr_Bridge([In]IntPtr ptr);

        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr getCustomHeader_Bridge([In]IntPtr tlsData);

        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr getCorrelationIdHeaderBridge();

        [DllImport("ILRewriteProfiler")]
        public static extern void CaptureHttpReqRespHeaders([In]IntPtr tlsData, string buffer, string type, int statusCode);

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int getHttpReqCaptureFlag();
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int getHttpRespCaptureFlag();
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int enableNFNDFlag();

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int enableNVNDFlag();

        /// <summary>
        /// The export is looked up by this exact spelling, so renaming the method breaks the
        /// binding at the first call.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int enableDBBackendName_Bidge();
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr NDNF_Bridge([In]IntPtr tlsData);
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern void setTlsData_Bridge([In]IntPtr tlsData);
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern IntPtr getTlsData_Bridge();
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern void dumpLogMessage_Bridge([In]IntPtr tlsData, [In]string logMessage);
        
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern int SetenableNDNFDataTransferForPH();
       
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern void sendStackTraceDetails([In]IntPtr tlsData, [In]string stackTrace, [In]string filerName, [In]string className, [In]string throwingClassName, [In]string message, [In]string throwingmethodName, [In]int lineNumber, [In]string ExceptionCause);

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")]
        public static extern int enableStackTraceFromPH_Bridge();

        /// <summary>
        /// Native code keeps only a function pointer, which does not keep the delegate alive. The
        /// caller must hold a managed reference to the delegate for as long as native code may call
        /// it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport("ILRewriteProfiler")]
        public static extern void register_ADcallback(ADNativeCallback callback);

        [DllImport("ILRewriteProfiler")]
        public static extern void register_Monitorcallback(MonitorNativeCallback callback);
        
        /// <summary>
        /// Only this registration states Cdecl explicitly. The others use the platform default,
        /// which equals Cdecl on 64-bit and non-Windows platforms.
        /// </summary>
        [DllImport("ILRewriteProfiler",CallingConvention = CallingConvention.Cdecl)]
        public static extern void register_ThreadDumpCallback(ThreadDumpNativeCallback callback);
        
        [DllImport("ILRewriteProfiler")]
        public static extern int isStartInstrumentationDone_Bridge();

        [DllImport("ILRewriteProfiler")]
        public static extern void handleMessageForDiscovery(string discover_list); 

        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern void sendGCReport(int id, string GC_report);

        /// <summary>
        /// Returns a plain int by value, so unlike the IntPtr bridges it needs no pointer
        /// conversion.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        [DllImport("ILRewriteProfiler")] 
        public static extern int getNDMonitorInterval();

    }
}
