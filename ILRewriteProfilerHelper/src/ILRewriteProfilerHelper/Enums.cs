/// <summary>
/// Member order fixes the numeric values, starting at zero.
/// </summary>
internal enum CommunicationEventType
{
    ENTRY,
    LEAVE,
    EXPTHROWN,
    EXPCATCH
}

internal enum LogLevel
{
    ERROR,
    INFO,
    DEBUG,
    INFO_2,
    COMMENTRY
}

namespace ILRewriteProfilerHelper
{
    public enum AsyncCallType
    {
      SyncCall,
      AsyncCallStart,
      AsyncCallEnd
    }
}

/// <summary>
/// Values are explicit; note MEMCACHED shares 5 with ASYNC_CALL, so the two cannot be told apart by
/// value.
/// </summary>
internal enum callouts
{
    HTTP_ENTRY = 0X23,
    HTTP_CALLOUT = 0X03,
    TX_EXIT = 04, //callbyrequestid exit
    ASYNC_CALL = 05,
    CUSTOM_ENTRY = 06,
    CUSTOM_CALLOUT = 08,
    MSSQL_CALLOUT = 10,
    RABBITMQ_CALLOUT = 13,
    MONGO_DB = 15,
    REDIS = 16,
    MYSQL_CALLOUT = 29,
    PG = 20,
    MEMCACHED = 05,


    ODBC = 31,
    CASSANDRA_CALLOUT = 09,
    SQLITE = 32,
    DB2_CALLOUT = 33,
    ORACLE = 28,
    CUSTOM_LOG = 83,
    MOVENEXT_METHOD = 100,
    COSMOS_DB = 36,

    AZURE_FUNCTION = 0x6F, // 111
}

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Stage of a report sent with SendToNDC_*; entry events use STAGE_INBOUND_PROCESS, an injected
    /// fault is recorded as STAGE_ERROR.
    /// </summary>
    public enum StageInfo
    {
        STAGE_INBOUND_PROCESS = 0,
        STAGE_ERROR = 4
    }

    /// <summary>
    /// Callout kind of the inbound request entry, the same value as callouts.HTTP_ENTRY.
    /// </summary>
    public enum MethodArgIndex
    {
        NDF_API_ASPNET_PROCESSREQUEST = 35
    }

    /// <summary>
    /// Callout kinds as MgdEnteredFunction32 switches on them; each value is the 64-bit kind whose
    /// branch handles the same method names.
    /// </summary>
    public enum CALL_OUT_MATCH_RESULT
    {
        CALLOUT_INTERFACE_NONE = 0,
        CALLOUT_INTERFACE_HTTP = 35,
        CALLOUT_INTERFACE_ASYNC_OPS = 5,
        CALLOUT_INTERFACE_ASPNET_AND_WEBREQUEST = 4,
        CALLOUT_INTERFACE_HTTP_REQUEST = 3,
        CALLOUT_INTERFACE_NOSQL_DBS = 16,
        CALLOUT_INTERFACE_DBQUERY_READER = 10,
        CALLOUT_INTERFACE_MONGODB = 15,
        CALLOUT_INTERFACE_ORACLE_DBQUERY = 28,
        CALLOUT_INTERFACE_CUSTOM = 83,
        CALLOUT_INTERFACE_PH_METHOD = 6,
        CALLOUT_INTERFACE_WCF = 13,
        CALLOUT_INTERFACE_tlsDATA_INSTALLER = 100
    }
}
