using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// State and helpers that the entry and exit hooks share: the per-function caches, the log and
    /// report constants, and the backend-name and parameter readers for database commands.
    /// </summary>
    public partial class ProfilerHelper
    {
        internal const int MSG_ERROR = 0;
        internal const int MSG_DEBUG = 2;
        // isCallOutDone / callout values passed with a report.
        internal const int EXCLUDE_BT = 0;
        internal const int FLOW_IS_INSTRUMENTED = 1;
        internal const string CURRENT_FILE = "ProfilerHelper.cs";
        // Levels and header names as the call-site wrappers in namespace Callouts use them.
        internal const int LOG_ERROR = MSG_ERROR;
        internal const string NDFPINSTANCE_HEADER = "QualatraNDFPInstance";
        internal const string CALLOUTDONE_HEADER = "QualatraCallOutDone";

        internal enum LogLevelEnum
        {
            ND_LOG_ERROR = MSG_ERROR,
            ND_LOG_DEBUG = MSG_DEBUG
        }

        /// <summary>
        /// The last text a native report returned; it is kept, not parsed.
        /// </summary>
        public static string strspan;
        public static string ND_BE_NAME = "";
        public static int testrunno = 0;
        internal static int logLevel = -1;
        internal static int configBackendName = -1;

        internal static readonly ConcurrentDictionary<ulong, string> methodNameMap = new ConcurrentDictionary<ulong, string>();
        internal static readonly ConcurrentDictionary<ulong, int> calloutMap = new ConcurrentDictionary<ulong, int>();
        internal static readonly Hashtable methodNameMap32 = Hashtable.Synchronized(new Hashtable());
        internal static readonly Hashtable calloutMap32 = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Flow handle of a queued work item, keyed by the hash code of the item; guarded by
        /// lockObject.
        /// </summary>
        internal static readonly Dictionary<long, IntPtr> async_op_hashmap = new Dictionary<long, IntPtr>();

        /// <summary>
        /// Guards async_op_hashmap. That map is shared between the thread that
        /// queues a work item and the thread that later runs it.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// Each thread keeps the last object it handed to the profiler and a kind code for it.
        /// Every handler that records a request or response must overwrite both fields, so that
        /// no later step acts on an object left by an earlier call on the same thread.
        /// </summary>
        private static ThreadLocal<MyThreadLocalData> threadLocalData = new ThreadLocal<MyThreadLocalData>(() =>
        {
            return new MyThreadLocalData();
        });

        /// <summary>
        /// Per-thread pair of the last reported object and its kind code.
        /// </summary>
        private class MyThreadLocalData
        {
            public object responseObject { get; set; }

            public int responseType { get; set; }
        }

        internal static LocalDataStoreSlot httpReqRespFlagSlot
        {
            get => HelperThreadLocal.httpReqRespFlagSlot;
        }

        /// <summary>
        /// Log with a level of the global LogLevel, as the UDP transport writes them.
        /// </summary>
        internal static void Log(LogLevel level, string logStr, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string funcName = "")
        {
            Log((int)level, logStr, file, line, funcName);
        }

        internal static int GetCurrLine([CallerLineNumber] int line = 0)
        {
            return line;
        }

        /// <summary>
        /// Backend name of a database command, from the connection string of its connection:
        /// Oracle providers take the descriptor rule, every other provider the SQL Server rule.
        /// </summary>
        internal static string getBackendNameCommandInstance(object command)
        {
            string connectionString = ((IDbCommand)command).Connection?.ConnectionString;
            string typeName = command.GetType().FullName;
            if (typeName.StartsWith("Oracle.") || typeName.StartsWith("System.Data.OracleClient."))
            {
                return getBackendNameForOracle(connectionString);
            }
            return getBackendNameForSql(connectionString);
        }

        /// <summary>
        /// Backend name of a Redis client from its Configuration text, whose first endpoint gives
        /// host and port: "cache1:6380,ssl=true" gives "redis|cache1|6380|NA".
        /// </summary>
        internal static string getBackendNameRedis(object instance)
        {
            string configuration = instance.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.Public)?.GetValue(instance, null) as string;
            if (string.IsNullOrEmpty(configuration))
            {
                return "redis|NA|NA|NA";
            }
            string endpoint = configuration.Split(',')[0].Trim();
            int idx = endpoint.LastIndexOf(':');
            string host = idx > 0 ? endpoint.Substring(0, idx) : endpoint;
            string port = idx > 0 ? endpoint.Substring(idx + 1) : "NA";
            return string.Format("redis|{0}|{1}|NA", host, port);
        }

        /// <summary>
        /// The command's parameters as "name=value" pairs joined by commas, null when it has none;
        /// a null value is written as NULL.
        /// </summary>
        internal static string GetParameterValueForSql(object command)
        {
            IDataParameterCollection parameters = ((IDbCommand)command).Parameters;
            if (parameters == null || parameters.Count == 0)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            foreach (IDataParameter parameter in parameters)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                object value = parameter.Value;
                sb.Append(parameter.ParameterName).Append('=').Append(value == null || value == DBNull.Value ? "NULL" : value.ToString());
            }
            return sb.ToString();
        }

        internal static string GetParameterValueForOracle(object command)
        {
            return GetParameterValueForSql(command);
        }
    }
}
