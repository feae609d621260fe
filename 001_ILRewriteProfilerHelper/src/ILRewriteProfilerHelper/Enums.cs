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
