/*
 * Declares the fixed-layout records for monitoring messages, plus managed holders for outgoing
 * send buffers and for settings received back. The records cover a wrap header, a message header,
 * method entry and exit, transaction start and end, and captured request/response headers. Most
 * record kinds come as a pair: a Var struct holding only ints, shorts and longs, and an outer
 * struct that embeds that Var struct followed by string members whose names repeat some of its int
 * fields. MsgHdr and transactionEnd_t have no string part and stand alone. DataItem and
 * recvstructure are ordinary classes with no layout attributes.
 */
using System.Runtime.InteropServices;

namespace ILRewriteProfilerHelper {
    // WrapHeader, WrapHeaderVar 
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct WrapHeaderVar {
        /// <summary>
        /// Pack = 1 removes all padding, so offsets follow declaration order exactly. Five ints (20
        /// bytes), two shorts (4), one long (8) and two ints (8) make a 40-byte record, with fpid
        /// at offset 24.
        /// </summary>
        public int    WhLen;
        public int    ApiReqLen;
        public int    AwsReqLen;
        public int    FuncNameLen;
        public int    TagsLength;
        public short  AgentType;
        public short  MessageType;
        public long   fpid;
        public int    appid;
        public int    protocol;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct WrapHeader {
        /// <summary>
        /// The numeric part comes first. The four strings after it are object references rather
        /// than inline characters, so their text is not part of the struct's bytes.
        /// </summary>
        public WrapHeaderVar  WrapHeaderVar;
        public string         apiReqId;
        public string         awsReqId;
        public string         funcName;
        public string         tags;
    }


    // MessageHeader
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MsgHdr {
        /// <summary>
        /// Three ints with no padding give a 12-byte header.
        /// </summary>
        public int    header_len;
        public int    total_len;
        public int    msg_type;
    }


    // MethodEntryData.h
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MethodEntryVar_t {
        /// <summary>
        /// With Pack = 1, flowpathinstance starts at offset 4 rather than 8. One int, three longs
        /// and six ints come to 52 bytes.
        /// </summary>
        public int    mid;
        public long   flowpathinstance;
        public long   threadId;
        public long   startTime;
        public int    methodName;
        public int    query_string;
        public int    urlParameter;
        public int    query_parameter;
        public int    hashcode;
        public int    isAsynCall;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct methodEntry_t {
        public MethodEntryVar_t methodEntryVar; 
        /// <summary>
        /// These four strings share their names with the int members methodName, query_string,
        /// urlParameter and query_parameter of the embedded Var struct.
        /// </summary>
        public string methodName;
        public string query_string;
        public string urlParameter;
        public string query_parameter;
    }

    // MethodExitData.h
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MethodExitVar_t{
        /// <summary>
        /// Four ints, four longs, three ints, two longs and two ints, unpadded, come to 84 bytes.
        /// tierCallOutSeqNum starts at offset 60.
        /// </summary>
        public int statusCode;
        public int mid;
        public int eventType;
        public int isCallout;
        public long threadId;
        public long duration;
        public long flowpathinstance;
        public long cpuTime;
        public int methodName;
        public int backend_header;
        public int requestNotificationPhase;
        public long tierCallOutSeqNum;
        public long endTime;
        public int hashcode;
        public int isAsynCall;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MethodExit_t {
        public MethodExitVar_t MethodExitVar;
        public string  methodName;
        public string  backend_header;
        public string  requestNotificationPhase;
    }


    // TransactionStart.h
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct transactionStartVar_t {
        /// <summary>
        /// Six ints then four longs make 56 bytes packed, with flowpathinstance at offset 24.
        /// </summary>
        public int    fp_header;
        public int    url;
        public int    btHeaderValue;
        public int    ndCookieSet;
        public int    nvCookieSet;
        public int    correlationHeader;
        public long   flowpathinstance;
        public long   qTimeMS;
        public long   startTimeFP;
        public long   threadId;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct transactionStart_t {
        public transactionStartVar_t    transactionStartVar;
        /// <summary>
        /// This string is named header while its int counterpart is fp_header; the other five
        /// strings repeat their counterparts' names.
        /// </summary>
        public string                   header;
        public string                   url;
        public string                   btHeaderValue;
        public string                   ndCookieSet;
        public string                   nvCookieSet;
        public string                   correlationHeader;
    }


    // TransactionEnd.h
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct transactionEnd_t {
        /// <summary>
        /// There is no string part here. An int, three longs and an int make 32 bytes, with
        /// flowpathinstance at the unaligned offset 4.
        /// </summary>
        public int    statuscode;
        public long   flowpathinstance;
        public long   endTime;
        public long   cpuTime;
        public int    tracerequest;
    }


    // ResponseRequestData.h
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Reqrespheadervar_t {
        /// <summary>
        /// Eight ints then one long make 40 bytes packed, so flowpathinstance is at offset 32.
        /// </summary>
        public int    statuscode;
        public int    buffer_len;
        public int    type_len;
        public int    OTL_version;
        public int    OTL_traceflag;
        public int    OTL_traceID;
        public int    OTL_parentID;
        public int    OTL_tracestate;
        public long   flowpathinstance;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Reqrespheader_t {
        public Reqrespheadervar_t    reqrespheadervar;
        /// <summary>
        /// buffer and type pair by name with buffer_len and type_len, and the three OTL strings
        /// with the OTL ints of the same name. OTL_version and OTL_traceflag have no string
        /// counterpart.
        /// </summary>
        public string                buffer;
        public string                type;
        public string                OTL_traceID;
        public string                OTL_parentID;
        public string                OTL_tracestate;
    }
}

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// One filled send buffer: IntValue bytes of ByteArray make one datagram.
    /// </summary>
    public class DataItem
    {
        public int IntValue;
        public byte[] ByteArray;

        /// <summary>
        /// The array is stored as a reference, not copied, so later writes by the caller into that
        /// array change what this item holds. The ref parameter is never reassigned here.
        /// </summary>
        public DataItem(int intValue, ref byte[] byteArray)
        {
            IntValue = intValue;
            ByteArray = byteArray;
        }
    }

    /// <summary>
    /// The settings the collector sends back, one member per key that parseJSON knows; each
    /// starts empty until its key arrives.
    /// </summary>
    public class recvstructure
    {
        /// <summary>
        /// Every member is created at construction, so none is null. Their int fields start at 0
        /// and their string fields at null until set.
        /// </summary>
        public AppId appId = new AppId();
        public TierInfo tierInfo = new TierInfo();
        public TestInfo testInfo = new TestInfo();
        public NDCookie nDCookie = new NDCookie();
        public NVCookie nVCookie = new NVCookie();
        public CorelationHeader corelationHeader = new CorelationHeader();
        public BackendNameRule backendNameRule = new BackendNameRule();
        public otel otel = new otel();
        public DBBackendName DBBackendName = new DBBackendName();
    }

    public class AppId
    {
        public int id;
    }

    public class TierInfo
    {
        public int tierID;
        public int AppServerID;
        public int appID;
    }

    public class TestInfo
    {
        public int TestNumber;
        public int bciInstrSessionPct;
        public int captureMethodForAllFP;
    }

    public class NDCookie
    {
        public int enableNDSession;
        public string CookieName;
        public int headerInResponse;
        public int mpos;
        public int maxFPCountInSession;
        public int ndSessionIdleTimeOutSecs;
    }

    public class NVCookie
    {
        public string NVCookieName;
    }

    public class CorelationHeader
    {
        public string corelationheader;
    }

    public class BackendNameRule
    {
        public string BackendNameRuleValue;
    }

    public class otel
    {
        public string otelkeyword;
    }

    public class DBBackendName
    {
        public int enableDBBackendName;
    }
}
