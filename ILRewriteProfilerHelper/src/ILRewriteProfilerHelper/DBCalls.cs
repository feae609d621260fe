/*
 * Static callbacks that a native profiler runs at the entry and exit of hooked methods. Each one
 * matches methodName by suffix, pulls SQL text, parameters, URLs, headers or exception details out
 * of the raw arguments by casts and reflection, and reports them through
 * NativeHelperBase.NativeCallForMethods. NativeHelperBase.ND_BE_NAME is set when a connection
 * opens and is read by later command reports. The per-thread threadLocalData.Value holds the last
 * request or command object for printExceptionMessage. NativeHelperBase.async_op_hashmap, guarded
 * by lockObject, hands tlsData from a queuing thread to the thread that runs the work. Web request
 * entry creates tlsData and raises a helper depth, which the matching exit lowers before it frees
 * TLS data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Web;
using System.Threading;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Static entry and exit handlers that the native profiler calls for each hooked method. Each
    /// one matches methodName by suffix, pulls what it needs from the arguments, and reports to
    /// NativeHelperBase.NativeCallForMethods. In those calls the third argument is 0 on entry and 1
    /// on exit. Methods with a 32 suffix take a UInt32 finfoPtr instead of UInt64.
    /// </summary>
    public static class DBCalls
    {
        /// <summary>
        /// Keys are RequestNotification flag values as produced by Enum.ToString("X"), which gives
        /// eight uppercase hex digits. For example, UpdateRequestCache (0x200) formats to
        /// "00000200". A value with no entry leaves the phase name unset.
        /// </summary>
        public static Dictionary<string, string> RequestNotificationPhaseMap = new Dictionary<string, string>
        {
            { "00000001", "BeginRequest" },
            { "00000002", "AuthenticateRequest" },
            { "00000004", "AuthorizeRequest" },
            { "00000008", "ResolveRequestCache" },
            { "00000010", "MapRequestHandler" },
            { "00000020", "AcquireRequestState" },
            { "00000040", "PreExecuteRequestHandler" },
            { "00000080", "ExecuteRequestHandler" },
            { "00000100", "ReleaseRequestState" },
            { "00000200", "UpdateRequestCache" },
			{ "00000400", "LogRequest" },
			{ "00000800", "EndRequest" },
			{ "20000000", "SendResponse" }
		};




        /// <summary>
        /// Custom log entry. The profiler says which argument holds the message, counting from 1 (1
        /// to 5 means args0 to args4). Only a string argument is forwarded. Any other position is
        /// logged and nothing is dumped.
        /// </summary>
        public static void handleEntryCase_CUSTOM_LOG32(string methodName, object args0, object args1, object args2, object args3, object args4, ref IntPtr tlsData, UInt32 finfoPtr, long startTime)
        {
            // Everything from reading the position to the first report sits inside this try. A
            // failure anywhere in that stretch is only logged, and the handler still reaches its
            // final report after the catch.
            try
            {
                // Native code returns the configured argument position for this hooked method. The
                // chain below accepts only 1 through 5, so a method configured with position 3
                // takes its message from args2.
                int loc = NativeMethods.getArgsPosForCustomLog(methodName);
                string customData = null;
                if (loc == 1)
                {
                    // If the chosen argument is null, GetType throws a NullReferenceException. The
                    // catch logs it, so the dump and the first report are skipped and only the
                    // report after the catch runs. A non-string argument just leaves customData
                    // null, without any error.
                    if (args0.GetType() == typeof(string))
                    {
                        customData = (string)args0;
                    }
                }
                else if (loc == 2)
                {
                    // This is the same exact-type test, applied to args1. String cannot be
                    // subclassed, so for a non-null value this test is the same as an is-string
                    // check.
                    if (args1.GetType() == typeof(string))
                    {
                        customData = (string)args1;
                    }
                }
                else if (loc == 3)
                {
                    if (args2.GetType() == typeof(string))
                    {
                        customData = (string)args2;
                    }
                }
                else if (loc == 4)
                {
                    if (args3.GetType() == typeof(string))
                    {
                        customData = (string)args3;
                    }
                }
                else if (loc == 5)
                {
                    if (args4.GetType() == typeof(string))
                    {
                        customData = (string)args4;
                    }
                }
                else if (loc > 5 || loc <= 0)
                {
                    // For a position such as 0 or 6 nothing is taken and customData stays null. So
                    // no dump is made, but the report that follows still runs.
                    NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Position of argument in method is greater than 4 or equal to 0 and currently we do not handle for these cases.");
                }
				
				// An empty or null message is not sent to the native log dump.
				if (!string.IsNullOrEmpty(customData))
				{
					// This is reached only with a non-empty string. The message goes to native
					// code with the current tlsData as it is, and tlsData is not checked for zero
					// first.
					NativeMethods.dumpLogMessage_Bridge(tlsData, customData);
				}
				
				// This report sits inside the try, so it is skipped if reading the arguments
				// throws. The report after the catch always runs.
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime, null, ref numMatching, 0, 0);
			}
			catch (Exception ex)
			{
				// The error log takes frame 0 of the caught exception's own trace, which is the
				// method where it was thrown. GetFileLineNumber gives 0 when no line information
				// is available, so the logged line number can read 0.
				StackTrace st = new StackTrace(ex, true);
				StackFrame frame = st.GetFrame(Convert.ToInt32(0));
				int line = frame.GetFileLineNumber();
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
			}

            // Runs whether or not the try block succeeded. It passes the method name where the
            // earlier call passed an empty string.
            int numMatching1 = 0;
            NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, methodName, -1, startTime, 0, null, null, startTime, null, ref numMatching1, 0, 0);
        }


        /// <summary>
        /// Oracle entry. Open records the backend name. The command methods report the SQL text,
        /// and only the managed driver also reports parameter values.
        /// </summary>
        public static void handleEntryCase_ORACLE(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
        {
            // The first test accepts the Open of either the System.Data or the managed Oracle
            // driver. Because EndsWith is used, any method name ending in one of these full names
            // matches.
            if (methodName.EndsWith("System.Data.OracleClient.OracleConnection.Open") || methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
            {
                // Stores the backend name globally. Later command and exit reports then send it as
                // NativeHelperBase.ND_BE_NAME.
                NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_ORACLE_POSTION);
            }
            else if (methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
            {
                Type type1 = args0.GetType();
                if (type1 == null)
                {
                    NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
                    return;
                }

                string query=null;
                // Read through reflection so there is no compile-time reference to the Oracle
                // assemblies. A missing property leaves the query null.
                PropertyInfo cmdProp = type1.GetProperty("CommandText");
                if (cmdProp != null)
                {
                    // If CommandText holds something that is not a string, this cast throws.
                    // Nothing in this handler catches it, so the handler stops before anything is
                    // recorded or reported.
                    query = (string)cmdProp.GetValue(args0, null);
                }

                // The query is cut to its first 2048 characters before it goes to native code. A
                // 5000-character statement is sent as characters 0 to 2047.
                if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                {
                    query = query.Substring(0, 2048);
                }

				int numMatching = 0;
                // Recorded so that a later 503 can be applied to this command object through its
                // StatusCode property, if it has an int one.
                threadLocalData.Value.responseObject = args0;
				// The SqlPreparedStatement kind sends printExceptionMessage down its reflection
				// case. That case writes 503 only when the command type has a StatusCode property
				// of type int.
				threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

				// ExecuteReader and ExecuteNonQueryInternal are both reported with
				// DB_CALL_NON_READ and no parameter text, under the backend name stored at Open.
				// The last argument is 0, the same value the Oracle exit handler passes, so this
				// command is not paired by hash.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, (int)DBInt.DB_CALL_NON_READ, null, null, startTime, NativeHelperBase.ND_BE_NAME,
                    ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, 0);
            }
            else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
            { 
                // The managed-driver branch reads CommandText with the same property null check as
                // the OracleClient branch. It then also collects the parameters.
                Type type1 = args0.GetType();
                if (type1 == null)
                {
                    NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
                    return;
                }

                string query = null;
                PropertyInfo cmdProp = type1.GetProperty("CommandText");
                if (cmdProp != null)
                {
                    query = (string)cmdProp.GetValue(args0, null);
                }

                string param = null;
				// A failure to read parameters is logged only. The query is still reported, with a
				// null parameter string.
				try
                {
                    // GetParameterValueForOracle turns the command's parameters into one string.
                    // Its exceptions are caught right here, so a failure there cannot stop the
                    // query report.
                    param = NativeHelperBase.GetParameterValueForOracle(args0);
                }
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();

					// The log is written at error level. It holds the hooked method name, the
					// managed thread id, the exception message and the line where the exception
					// was thrown.
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
				}

                // The cut comes after the parameter try, so it is applied whether or not the
                // parameters could be read. A null or short query is left as it is.
                if (!string.IsNullOrEmpty(query) && query.Length>2048)
                {
                    query = query.Substring(0, 2048);
                }

                int numMatching = 0;
                threadLocalData.Value.responseObject = args0;
				threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

                // The report has the same shape as the OracleClient one, but the parameter string
                // fills the ninth position. When reading the parameters failed, that position is
                // null.
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, (int)DBInt.DB_CALL_NON_READ, null, param, startTime, NativeHelperBase.ND_BE_NAME,
                    ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, 0);
            }
        }

        /// <summary>
        /// PostgreSQL (Npgsql) entry. Open records the backend. ExecuteReader reports the SQL text,
        /// its parameters and the command's hash code.
        /// </summary>
        public static void handleEntryCase_PG(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
        {
            // Open stores the PostgreSQL backend name in the shared static, using the PostgreSQL
            // position. No report is made for Open on entry.
            if (methodName.EndsWith("Npgsql.NpgsqlConnection.Open"))
            {
                NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_POSTGRES_POSTION);
            }
            else if (methodName.EndsWith("Npgsql.NpgsqlCommand.ExecuteReader"))
            {
                Type type1 = args0.GetType();
                if (type1 == null)
                {
                    NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
                    return;
                }

                // There is no null check on the property, unlike the Oracle path. A type without
                // CommandText throws here, before anything is reported.
                string query = (string)type1.GetProperty("CommandText").GetValue(args0, null);

                // param stays null when GetParameterValueForPGSql throws. The failure is only
                // logged, and the query is still reported.
                string param = null;
                try
                {
                    param = NativeHelperBase.GetParameterValueForPGSql(args0);
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    StackFrame frame = st.GetFrame(Convert.ToInt32(0));
                    int line = frame.GetFileLineNumber();

                    NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
                }

                // A query longer than 2048 characters keeps only its first 2048. A null query, or
                // one of 2048 characters or fewer, is passed through unchanged.
                if (!string.IsNullOrEmpty(query) && query.Length > 2048)
                {
                    query = query.Substring(0, 2048);
                }
				
				

                int numMatching = 0;
				// The hash code of the command object is passed as the last argument.
				// handleExitCase_PG passes the same hash, so native code can pair entry and exit
				// of one command.
				var command = (object)args0.GetHashCode();
                // The command becomes this thread's last recorded object. A later exception whose
                // message contains 503 can then try to set its StatusCode.
                threadLocalData.Value.responseObject = args0;
				threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

                // PostgreSQL ExecuteReader is reported as DB_CALL_READ. The boxed hash is unboxed
                // back to int, so for a command whose GetHashCode is 48211, both this entry and
                // handleExitCase_PG send 48211.
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, (int)DBInt.DB_CALL_READ, null, param, startTime, NativeHelperBase.ND_BE_NAME,
                    ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, (int) command);
            }
        }

		/// <summary>
		/// Redis entry. Connect clears the global backend name so that the exit handler fills it
		/// from the new connection. The distributed-cache helpers are reported as a fixed verb,
		/// never as the key.
		/// </summary>
		public static void handleEntryCase_Redis(string methodName, object args1, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			// Connect is reported at entry with an empty name and no backend. The name cleared
			// here is filled only later, by the exit handler, once the multiplexer exists.
			if (methodName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
			{
				NativeHelperBase.ND_BE_NAME = "";
				int numMatching = 0;
				// The report uses call type 0 and a thirteenth argument of 1, the same values the
				// cache branch's report passes.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime, null, ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
			{
				if (args1.GetType() == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:RedisCache object is passed null ");
					return;
				}

				// The cast runs before the verb is chosen. A key argument that is not a string
				// throws here even though its value is then replaced.
				string query = (string)args1;

				// The suffix tests are exact. A GetStringAsync name does not end in
				// DistributedCacheExtensions.GetString, so it fails the first test and reaches the
				// third, giving GET_ASYNC. A name that passed the outer test always gets one of
				// the three verbs.
				if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString"))
				{
					query = "GET";
				}
				else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString"))
				{
					query = "SET";
				}
				else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				{
					query = "GET_ASYNC";
				}

				int numMatching = 0;
				// Only the verb is sent as the query text. No backend name goes with it, and the
				// last argument is 0, so there is no hash pairing.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, null, startTime, null, ref numMatching, 1, 0);
			}
		}

		/// <summary>
		/// MongoDB entry. It reports "&lt;database.collection&gt;_&lt;OP&gt;". For example,
		/// InsertOneAsync on shop.orders gives "shop.orders_INSERT". UpdateMany and DeleteMany
		/// share the _UPDATE and _DELETE names with their single-document forms.
		/// </summary>
		public static void handleEntryCase_Mongo(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			// The six write methods share one path. Any other MongoDB method that reaches this
			// handler makes no report.
			if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync")
				)
			{
				Type type1 = args0.GetType();
				if (type1 == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "instance is passed null for [" + methodName + "]");
					return;
				}

				// CollectionNamespace and FullName are read by reflection, so no MongoDB assembly
				// reference is needed. A null namespace ends the handler without any report.
				var collectionNamespaceProperty2 = type1.GetProperty("CollectionNamespace");
				// GetProperty returns null for a type with no CollectionNamespace property. The
				// GetValue call on that null then throws, before the null check on the value is
				// reached.
				var collectionNamespaceValue =
					collectionNamespaceProperty2.GetValue(args0, null);

				if (collectionNamespaceValue == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "collectionNamespace is passed null for [" + methodName + "]");
					return;
				}

				// FullName is looked up on the runtime type of the namespace value. A null
				// FullName still produces a name, because null joined with "_INSERT" gives
				// "_INSERT".
				var fullNameProperty2 = collectionNamespaceValue.GetType().GetProperty("FullName");
				var collection = (string)fullNameProperty2.GetValue(collectionNamespaceValue, null);
				NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "inside mgdentered: collection: " + collection);

				// The suffix is chosen from the method name. For example, DeleteManyAsync on
				// shop.orders gives shop.orders_DELETE, the same name DeleteOneAsync gives.
				string operationName = collection;
				if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync"))
					operationName = operationName + "_INSERT";
				else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync"))
					operationName = operationName + "_REPLACE";
				else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
					operationName = operationName + "_UPDATE";
				else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync"))
					operationName = operationName + "_DELETE";

				int numMatching = 0;
				// No backend name goes with the entry report. The matching exit handler sends
				// ND_BE_NAME in the name position instead of the collection name.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, operationName, -1, startTime, 0, null, null, startTime, null, ref numMatching, 0, 0);
			}
		}

		/// <summary>
		/// SQL and cache callout entry. On .NET Core it covers distributed-cache string calls,
		/// Microsoft.Data.SqlClient commands and RabbitMQ QueueDeclare or BasicGet. On .NET
		/// Framework it covers System.Data connections, data adapters and commands.
		/// </summary>
		public static void handleEntryCase_SQL_CALLOUT(string methodName, ref object args0, ref object args1, ref IntPtr tlsData, UInt64 finfoPtr, long startTime, bool isNetCore)
		{
			// The runtime flag picks one of two method sets. On .NET Core the cache, SqlCommand
			// and RabbitMQ names are tested. On .NET Framework, System.Data connections, adapters
			// and commands and OleDb commands are tested.
			if (isNetCore)
			{
				// These are the same cache names that the Redis handler matches. Here the report
				// uses DB_CALL_NON_READ and the recording status instead of a verb.
				if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				{
					if (args1.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:RedisCache object is passed null ");
						return;
					}

					// The result is not used. A cache without a public parameterless GetString
					// gives null.
					string method = (string)args0.GetType().GetMethod("GetString")?.Invoke(args0, null);


					int numMatching = 0;
					// The cache instance becomes this thread's recorded object. A later exception
					// whose message contains 503 would then try the cache's StatusCode property.
					threadLocalData.Value.responseObject = args0;
					threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

					// ND_BE_NAME is passed both as the query text and as the backend.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, NativeHelperBase.ND_BE_NAME, -1, startTime, (int)DBInt.DB_CALL_NON_READ, null, null, startTime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, 0);

				}

				//call for SqlCommand
				else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
				{
					// This branch also admits System.Data.SqlClient InternalExecuteNonQuery. For
					// that method too, parameters are read with the Microsoft.Data.SqlClient
					// collection type name.
					Type type1 = args0.GetType();
					if (type1 == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
						return;
					}

					// The hash of the command object ties this entry to the matching exit, which
					// computes the same hash.
					var command = (object)args0.GetHashCode();
					// There is no null check on GetProperty here. A command type without
					// CommandText throws at this point, before parameters are read or anything is
					// recorded.
					string query = (string)type1.GetProperty("CommandText").GetValue(args0, null);

					string param = null;
					try
					{
						// The collection type name tells the helper which provider's parameter
						// collection to read.
						param = NativeHelperBase.GetParameterValueForSql(args0,"Microsoft.Data.SqlClient.SqlParameterCollection");
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
					}

					// The cut comes after the parameter try, so a long query is always cut on this
					// .NET Core path.
					if (!string.IsNullOrEmpty(query) && query.Length > 2048)
					{
						query = query.Substring(0, 2048);
					}


					// This report passes call type 0 and 1 in the thirteenth position. The .NET
					// Framework command branch passes DB_CALL_NON_READ and START_REQUEST_RECORDING
					// in those positions.
					int numMatching = 0;
					threadLocalData.Value.responseObject = args0;
					threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

					// param goes in the parameter position and the backend name in the backend one.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, param, startTime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, 1, (int)command);
				}
				//For Rabbit MQ Callout works with client version 5 and higher

				else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.QueueDeclare") || methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicGet"))
				{
					if (args0.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:BasicGet instance is passed null ");
						return;
					}

					// RabbitMQ QueueDeclare and BasicGet are reported with an empty query but with
					// the current ND_BE_NAME as backend. The channel object is recorded under the
					// same kind as a SQL command.
					int numMatching = 0;
					threadLocalData.Value.responseObject = args0;
					threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime, NativeHelperBase.ND_BE_NAME, ref numMatching, 1, 0);

				}

			}
			else
			{
				// On .NET Framework, Open only records the backend name. There is no timing report
				// for it.
				if (methodName.EndsWith("System.Data.SqlClient.SqlConnection.Open") || methodName.EndsWith("System.Data.Common.DbConnection.Open"))
				{
					// The connection object is passed by ref together with the SQL Server backend
					// position. What is stored there is what the later command reports in this
					// branch send as ND_BE_NAME.
					NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_SQL_POSTION);
				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DbDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Update"))
				{
					if (args0.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
						return;
					}

					string castedObject1 = "";
					// For adapters, a text made from the adapter's property values stands in for
					// the query. It is also cut to 2048 characters.
					castedObject1 = NativeHelperBase.GetPropertyValues(args0);

					// For example, a property text of 3000 characters is sent as its first 2048.
					// Null or empty text is sent unchanged.
					if (!string.IsNullOrEmpty(castedObject1) && castedObject1.Length > 2048)
					{
						castedObject1 = castedObject1.Substring(0, 2048);
					}

					int numMatching = 0;
					threadLocalData.Value.responseObject = args0;
					threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

					// Adapter Fill and Update are all reported as DB_CALL_NON_READ, with no
					// parameter text and a hash of 0. Their exits also send 0, so they are not
					// paired by hash.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, castedObject1, -1, startTime, (int)DBInt.DB_CALL_NON_READ, null, null, startTime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, 0);
				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery") || methodName.EndsWith("System.Data.OleDb.OleDbCommand.ExecuteReader"))
				{
					// The .NET Framework command branch covers SqlCommand RunExecuteReader and
					// InternalExecuteNonQuery and OleDbCommand ExecuteReader. The OleDb command
					// also has its parameters read with the SqlParameterCollection type name.
					Type type1 = args0.GetType();
					if (type1 == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
						return;
					}

					// The hash is taken before any reflection. It comes from args0, the same
					// object the .NET Framework exit branch hashes.
					var command = (object)args0.GetHashCode();
					string query = null;
					string param = null;
					// Here a missing CommandText property leaves query null instead of throwing,
					// so the report still runs with a null query.
					PropertyInfo cmdProp = type1.GetProperty("CommandText");
					if (cmdProp != null)
					{
						query = (string)cmdProp.GetValue(args0, null);
					}

					// The 2048-character cut sits inside the try. If reading parameters throws,
					// the full query is sent uncut.
					try
					{
						param = NativeHelperBase.GetParameterValueForSql(args0,"System.Data.SqlClient.SqlParameterCollection");

						if (!string.IsNullOrEmpty(query) && query.Length > 2048)
						{
							query = query.Substring(0, 2048);
						}
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);

					}

					int numMatching = 0;
					threadLocalData.Value.responseObject = args0;
					threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

					// The report carries DB_CALL_NON_READ, the recording status and the command
					// hash. handleExitCase_SQL_CALLOUT sends that same hash again on exit.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, (int)DBInt.DB_CALL_NON_READ, null, param, startTime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, (int)command);


				}
			}
		}

		/// <summary>
		/// Web request entry. This is where a transaction starts. The thread's TLS data is looked
		/// up or created from the request and any inbound correlation header, and the helper depth
		/// is raised. The matching exit lowers the depth and may free the TLS data.
		/// </summary>
		public static void handleEntryCase_HTTP_ENTRY(string methodName, object args0, object args1, object args2, ref IntPtr tlsData, UInt64 finfoPtr, long startTime, bool isNetCore)
		{
			// Both branches that report overwrite this value from the request before they use it.
			string urlValue = "UnknownUrl";
			string headervalues = null;
			// getTlsData fills status through ref. The same variable is then passed as the by-ref
			// count argument of the entry report.
			int status = 0;

			string httpMethod;
			if (isNetCore)
			{
				// On .NET Core the request arrives through HostingApplication, but this branch
				// still casts args2 to System.Web.HttpContext.
				httpMethod = "Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync";
			}
			else
			{
				httpMethod = "System.Web.HttpRuntime.ProcessRequestNotificationPrivate";
			}

			// The runtime flag only decides which method name counts as the integrated request
			// entry. The classic and Logger.logfile tests below are the same on both runtimes.
			if (methodName.EndsWith(httpMethod))
			{
				// A null args2 passes the cast and is caught by the check below. An object of any
				// other type makes the cast throw.
				HttpContext context = (HttpContext)args2;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "HttpContext is passed null for ProcessRequestNotificationPrivate");
					return;
				}
				if (context.Request == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "HttpContext.Request is null for ProcessRequestNotificationPrivate");
					return;
				}


				// RawUrl is the path and query as the client sent them, for example
				// /shop/cart?id=5. This text becomes the name in the entry report.
				urlValue = context.Request.RawUrl.ToString();
				// Inbound correlation header set by an upstream instrumented service. getTlsData
				// uses it to link this request to the caller's flow.
				headervalues = context.Request.Headers.Get("QualatraNDFPInstance");
				// A zero pointer means no transaction is recorded for this request, so nothing
				// else is done for it.
				tlsData = HelperThreadLocal.getTlsData(context, headervalues, urlValue, args1, ref status);
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}
				else
				{
					//getTlsData() handle all other conditions except StatusCode = 503
					if (status == (int)responseType.ServiceUnavailble)
					{
						// The throw leaves the handler after the log. No entry report is made for
						// this request and the helper depth is not raised.
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "unavailable");
						throw (new Exception("Service unavailable error"));
					}

					// Both correlation headers are removed once read. Code later in this request
					// does not see the caller's values, and the CallOutDone test on outgoing calls
					// starts clean.
					if (!string.IsNullOrEmpty(context.Request.Headers.Get("QualatraNDFPInstance")))
					{
						// Remove is tried only when a non-empty value is present. An empty header
						// value is left in place.
						context.Request.Headers.Remove("QualatraNDFPInstance");
					}

					if (!string.IsNullOrEmpty(context.Request.Headers.Get("CallOutDone")))
					{
						context.Request.Headers.Remove("CallOutDone");
					}

					// Kind IQ_TLS_MODES makes printExceptionMessage treat the object as an
					// HttpContext.
					threadLocalData.Value.responseObject = args2;
					threadLocalData.Value.responseType = (int)DBInt.IQ_TLS_MODES;

					// The request URL is passed as the name, with call type 0 and 0 in both
					// trailing positions. status, filled by getTlsData, goes in the count
					// position.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, urlValue, -1, startTime, 0, null, null, startTime,
						null, ref status, 0, 0);

					// Must balance the reduceHelperDepth in the exit handler. The TLS data is
					// freed only when the depth drops to 0 or below.
					HelperThreadLocal.incrementHelperDepth(methodName);
				}
			}

			else if (methodName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
			{
				// Classic pipeline path. The request is an HttpWorkerRequest, and logical
				// CallContext stands in for request headers.
				HttpWorkerRequest context = (HttpWorkerRequest)args0;
				// The cast succeeds for null, which the check catches, and throws for any object
				// that is not an HttpWorkerRequest.
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "HttpContext is passed null for method: [" + methodName + "]");
					return;
				}

				urlValue = context.GetRawUrl().ToString();
				// The correlation header is not a known HTTP header, so it is read through
				// GetUnknownRequestHeader. The value is null when the header is absent.
				headervalues = context.GetUnknownRequestHeader("QualatraNDFPInstance");
				if (CallContext.LogicalGetData("QualatraNDFPInstance") != null)
				{
					// An inbound value already in the logical call context is only logged here. It
					// is not passed to GetTlsDataClassic.
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "(CallContext.LogicalGetData(QualatraNDFPInstance): " + CallContext.LogicalGetData("QualatraNDFPInstance") + "]");

				}

				// GetTlsDataClassic gets the worker request, the header value and the URL, and the
				// worker request again as its last argument.
				tlsData = HelperThreadLocal.GetTlsDataClassic(context, headervalues, urlValue, args0);
				// Falls back to TLS data carried in the logical call context. If that is also
				// zero, the request is left untraced.
				if (tlsData == System.IntPtr.Zero && CallContext.LogicalGetData("TLSDATA") != null)
				{
					// The stored object must be a boxed IntPtr. Any other type makes this unboxing
					// cast throw.
					tlsData = (IntPtr)CallContext.LogicalGetData("TLSDATA");
					if (tlsData == IntPtr.Zero || tlsData == (IntPtr)0)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, " tlsData: [ pointer null ] for the request in method: CallContext: " + methodName + " CallContext.LogicalGetData(TLSDATA): "
							+ CallContext.LogicalGetData("TLSDATA") + " Thread Id: "+ Thread.CurrentThread.ManagedThreadId );
						return;
					}
				}
				// Cleared so these values do not flow on to later work that shares this logical
				// call context.
				if (CallContext.LogicalGetData("QualatraNDFPInstance") != null)
				{
					CallContext.LogicalSetData("QualatraNDFPInstance", null);
				}

				if (CallContext.LogicalGetData("CallOutDone") != null)
				{
					CallContext.LogicalSetData("CallOutDone", null);
				}

				threadLocalData.Value.responseObject = args0;
				threadLocalData.Value.responseType = (int)responseType.HttpWorkerRequest;

				// Unlike the integrated branch, no request header is removed here. The values are
				// cleared from the logical call context instead, and tlsData may have come from
				// that context.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, urlValue, -1, startTime, 0, null, null, startTime,
					null, ref status, 0, 0);

				// The depth is raised only after a non-zero tlsData is in hand.
				// handleExitCase_HTTP_ENTRY lowers it when the same method exits.
				HelperThreadLocal.incrementHelperDepth(methodName);
			}

			else if (methodName.EndsWith("Logger.logfile"))
			{
				// The Logger.logfile hook does nothing unless a transaction is active on this
				// thread.
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				// With a transaction active, it only switches on a native data-transfer setting.
				// No report is made for this method.
				NativeMethods.SetenableNDNFDataTransferForPH();
			}
		}

		/// <summary>
		/// Transaction end hooks. FinishPipelineRequest, or DisposeContext on .NET Core, reports
		/// the status and response headers. FinishRequest covers the path that ends through
		/// HttpRuntime.FinishRequest.
		/// </summary>
		public static void handleEntryCase_TX_EXIT(string methodName, object args0, object args2, ref IntPtr tlsData, UInt64 finfoPtr, long startTime, bool isNetCore)
		{
			// The end-of-pipeline method depends on the runtime. FinishRequest is tested
			// separately and only by its System.Web name.
			string httpMethod;
			if (isNetCore)
			{
				httpMethod = "Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext";
			}
			else
			{
				httpMethod = "System.Web.HttpRuntime.FinishPipelineRequest";
			}

			// -1 means no status is known. Header capture is skipped while the status stays -1.
			int status = -1;
			if (methodName.EndsWith(httpMethod))
			{
				// The pipeline end gets the context in args0, while FinishRequest gets it in
				// args2.
				HttpContext context = (HttpContext)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "FinishPipeline: context null for method:" + methodName);
					return;
				}
				// With no Response, status stays -1. The header read then throws on the null
				// Response, and the catch returns before any report.
				if (context.Response != null)
					status = context.Response.StatusCode;

				//capture headers of Http responses.
				string requestHeaderValues;
				// For example, a header text of 3000 characters gives 3000 - 2048 = 952 > 0, so
				// Substring(0, 2048) is kept. A text of exactly 2048 characters gives 0 and is
				// kept whole. Then "a.b" becomes "a%2eb".
				try
				{
					// Response headers are cut to their first 2048 characters.
					requestHeaderValues = context.Response.Headers.ToString().Length - 2048 <= 0 ? context.Response.Headers.ToString() : context.Response.Headers.ToString().Substring(0, 2048);
					// Every '.' is written as "%2e" before the headers are handed to native code.
					requestHeaderValues = requestHeaderValues.Replace(".", "%2e").ToString();
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();

					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in httpReqRespFlagSlot: " + ex.Message + "---line no=" + line);
					// If the headers cannot be read, the handler returns before the end-of-request
					// report.
					return;
				}

				try
				{
					// Headers go to native code only when the text is non-empty and a real status
					// was read. They are tagged "resp" with that status.
					if (!String.IsNullOrEmpty(requestHeaderValues) && status != -1)
						NativeMethods.CaptureHttpReqRespHeaders(tlsData, requestHeaderValues, "resp", status);

					// Resets the per-thread request/response capture flag for the next request on
					// this thread.
					Thread.SetData(HelperThreadLocal.httpReqRespFlagSlot, 0);
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();

					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in httpReqRespFlagSlot: " + ex.Message + "---line no=" + line);
				}

				int numMatching = 0;
				threadLocalData.Value.responseObject = args0;
				threadLocalData.Value.responseType = (int)DBInt.IQ_TLS_MODES;

				// The end-of-pipeline report carries the real status in the fifth position, with
				// an empty name and call type 0.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", status, startTime, 0, null, null, startTime, null,
								ref numMatching, 0, 0);

				// The transaction is closed only once. Removing the marker first means a second
				// call for the same context will not end it again.
				if (context != null && context.Items != null && context.Items.Contains("ND_ORIG_REQUEST"))
				{
					context.Items.Remove("ND_ORIG_REQUEST");


					// The transaction is ended with the same status and start time as the report
					// before it.
					NativeHelperBase.NativeCallTransactionEnd(ref tlsData, finfoPtr, status, startTime);
				}
			}
			else if (methodName.EndsWith("System.Web.HttpRuntime.FinishRequest"))
			{
				HttpContext context = (HttpContext)args2;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "FinishRequest: context null for method: " + methodName);
					return;
				}
				// status is set again here because on this path it can only come from the
				// Response. Without a Response it stays -1, and the report carries -1.
				status = -1;
				if (context.Response == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_TRACE_MODE, "context.Response = null in method: " + methodName);
				}
				else
				{
					status = context.Response.StatusCode;
				}

				try
				{ 
					// The slot is read by name. If it holds no value, the int cast throws, which
					// the catch logs.
					if (HelperThreadLocal.httpReqRespFlagSlot != null && (int)Thread.GetData(Thread.GetNamedDataSlot("httpReqRespFlag")) == 1)
					{
						// The flag is cleared only when it equals 1. Any other int leaves the slot
						// as it is.
						Thread.SetData(HelperThreadLocal.httpReqRespFlagSlot, 0);
					}
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();
                    NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception in httpReqRespFlagSlot: " + ex.Message + "-----line no" + line);

					// Environment.StackTrace is the current call stack, not the exception's. The
					// log therefore shows how this handler was reached.
					string stackTraceInfo = Environment.StackTrace;
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "MgdEnteredFunction64-StackTrace:\n" + stackTraceInfo);
				}

                int numMatching = 0;
				threadLocalData.Value.responseObject = args2;
				threadLocalData.Value.responseType = (int)DBInt.IQ_TLS_MODES;
				
				// Unlike FinishPipelineRequest, this report passes 0 where startTime goes.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", status, 0, 0, null, null, startTime, null,
					ref numMatching, 0, 0);

				//maintained to handle WCF end transaction in load scenarios.
				if( CallContext.LogicalGetData("ND_ORIG_REQUEST") != null)
				{
					CallContext.LogicalSetData("ND_ORIG_REQUEST", 0);
					// The end call uses the status read from the Response, or -1 when there was no
					// Response.
					NativeHelperBase.NativeCallTransactionEnd(ref tlsData, finfoPtr, status, startTime);
				}
			}
		}

		/// <summary>
		/// Redis exit. After Connect, the backend name is taken from the multiplexer's string form
		/// when backend naming is enabled.
		/// </summary>
		public static void handleExitCaseRedis(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			if (methodName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
			{
				// The native flag decides whether the multiplexer's text becomes the backend name.
				// With the flag off, the name is cleared.
				if (NativeMethods.enableDBBackendName_Bidge() == 1)
				{
					if (args0.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:RedisCache  instance is passed null ");
						return;
					}
					string str =  args0.ToString();
					// Keeps the text before the first ':'. For example, "cache1:6379" gives
					// "cache1". With no ':' the whole string is kept.
					NativeHelperBase.ND_BE_NAME = str.Split(':')[0];
				}
				else
					NativeHelperBase.ND_BE_NAME = "";

				int numMatching = 0;
				// The exit report passes the backend in the name position and dur where the entry
				// passed its start time. It also passes starttime in the tenth position and 1 as
				// the third argument.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
			}

			else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
			{
				int numMatching = 0;

				// Cache exits report whatever ND_BE_NAME holds at that moment. Because it is a
				// shared static, another backend's connection may have set it last.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
			}
		}

		/// <summary>
		/// Oracle exit. Connection opens set the global backend name from the connection string, on
		/// .NET Core only. Commands report their duration against that name.
		/// </summary>
		public static void handleExitCase_ORACLE(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur, bool isNetCore)
        {
            // For the OracleClient driver, the backend name is read from the connection only on
            // .NET Core. On .NET Framework this exit does nothing, and the name stored at entry
            // stays.
            if (methodName.EndsWith("System.Data.OracleClient.OracleConnection.Open"))
            {
                if (isNetCore)
                {
                    if (NativeMethods.enableDBBackendName_Bidge() == 1)
                    {
                        Type type1 = args0.GetType();
                        if (type1 == null)
                        {
                            NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:OracleConnection instance is passed null for [" + methodName + "]");
                            return;
                        }

                        string stdout;
                        var cmdText1 = type1.GetProperty("ConnectionString");
                        // GetProperty returns null for a type with no ConnectionString, and the
                        // GetValue call on it then throws. This handler has no catch.
                        stdout = (string)cmdText1.GetValue(args0, null);

                        NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
                        // The return value is not kept here. The connection string affects later
                        // reports only through whatever getBackendNameForOracle itself stores.
                        NativeHelperBase.getBackendNameForOracle(stdout);
                    }
                    else
                    {
                        NativeHelperBase.ND_BE_NAME = "";
                    }
                }
            }
            else if (methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
            {
                int numMatching = 0;
                // Command exits send ND_BE_NAME as both name and backend, with 1 in the thirteenth
                // position. The hash is 0, matching the 0 the entry passes.
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, NativeHelperBase.ND_BE_NAME, ref numMatching, 1, 0);
            }
            else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
            {
                if (isNetCore)
                {
                    if (NativeMethods.enableDBBackendName_Bidge() == 1)
                    {
                        Type type1 = args0.GetType();
                        if (type1 == null)
                        {
                            NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:OracleConnection instance is passed null for [" + methodName + "]");
                            return;
                        }

                        string stdout;
                        var cmdText1 = type1.GetProperty("ConnectionString");
                        stdout = (string)cmdText1.GetValue(args0, null);

                        NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
                        NativeHelperBase.getBackendNameForOracle(stdout);
                    }
                    else
                    {
                        NativeHelperBase.ND_BE_NAME = "";
                    }
                }
            }
            else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
            {
                int numMatching = 0;
                // The managed driver's command exits send the same report as the OracleClient
                // command exits.
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, NativeHelperBase.ND_BE_NAME, ref numMatching, 1, 0);
            }


        }

        /// <summary>
        /// Npgsql exit. It recomputes the command hash so that native code can match this report to
        /// the entry.
        /// </summary>
        public static void handleExitCase_PG(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
        {
            if (methodName.EndsWith("Npgsql.NpgsqlCommand.ExecuteReader"))
            {

				// GetHashCode is virtual, so the command type decides the value. The entry made
				// the same call on the same command object, and that is what lets native code
				// match the two.
				var commandId = (object)args0.GetHashCode();
				int numMatching = 0;
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime,
                    NativeHelperBase.ND_BE_NAME, ref numMatching, 1, (int)commandId);
            }
        }

		/// <summary>
		/// Mongo exit. Each of the six write methods reports its duration under ND_BE_NAME, not
		/// under the collection name sent at entry.
		/// </summary>
		public static void handleExitCase_Mongo(string methodName, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync")
				)
			{
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime,
					null, ref numMatching, 0, 0);
			}
		}

		/// <summary>
		/// Custom entry exit. It closes the method and then ends the transaction with status 0.
		/// </summary>
		public static void handleExitCase_CustomEntry(string methodName, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			// Here the hooked method's own name is the reported name on exit. Most other exits
			// send a backend name or an empty string instead.
			int numMatching = 0;
			NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, methodName, -1, dur, 0, null, null, starttime,
							null, ref numMatching, 0, 0);
			// This runs after the method report, so the method is closed before its transaction.
			// The end always carries status 0.
			NativeHelperBase.NativeCallTransactionEnd(ref tlsData, finfoPtr, 0, starttime);
		}

		/// <summary>
		/// RabbitMQ exit. On .NET Core the backend is parsed from the channel's string form.
		/// Otherwise the global name set at entry is used.
		/// </summary>
		public static void handleExitCase_RABBITMQ_CALLOUT(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur, bool isNetCore)
        {
			// Only BasicConsume and BasicPublish are handled on exit, and their two branches
			// differ only in the name they test.
			if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
			{
				if (isNetCore)
				{
					// On .NET Core the broker text is derived from the channel's ToString output
					// through getConnectionStringForMQ.
					string connArgs = NativeHelperBase.getConnectionStringForMQ(args0.ToString());
					int numMatching = 0;
					// The broker text is sent as both name and backend. The seventh position
					// carries 1, and so does the thirteenth.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, connArgs,
						-1, dur, 1, null, null, starttime, connArgs,
						ref numMatching, 1, 0);
				}
				else
				{
					int numMatching = 0;
					// On .NET Framework the shared ND_BE_NAME is reported instead, with whatever
					// value the last handler left in it.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME,
						-1, dur, 1, null, null, starttime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, 1, 0);
				}
			}

			else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
			{
				if (isNetCore)
				{
					string connArgs = NativeHelperBase.getConnectionStringForMQ(args0.ToString());
					int numMatching = 0;
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, connArgs,
						-1, dur, 1, null, null, starttime, connArgs,
						ref numMatching, 1, 0);
				}
				else
				{
					int numMatching = 0;
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME,
						-1, dur, 1, null, null, starttime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, 1, 0);
				}
			}
        }

		/// <summary>
		/// SQL and cache callout exit. It matches the entry handler's methods, and the connection
		/// opens here fill ND_BE_NAME from the connection string.
		/// </summary>
		public static void handleExitCase_SQL_CALLOUT(string methodName, ref object args0, ref object args1, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur, bool isNetCore)
		{
			// On .NET Core, connection opens fill the backend name, and command and cache exits
			// report against it. .NET Framework exits handle only commands and adapters.
			if (isNetCore)
			{
				// Because this test already covers Microsoft.Data.SqlClient OpenAsync, the
				// separate OpenAsync branch below never runs for that method.
				if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync") || methodName.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync"))
				{
					// With the native flag off, the name is cleared, so later command exits report
					// an empty backend.
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						Type type1 = args0.GetType();
						if (type1 == null)
						{
							NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:SqlConnection instance is passed null for [" + methodName + "]");
							return;
						}

						string stdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						// A ConnectionString that is not a string makes the cast throw. A missing
						// property makes GetValue throw.
						stdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						// The return value is not kept. Later reports see the connection only
						// through what getBackendNameForSql stores.
						NativeHelperBase.getBackendNameForSql(stdout);
					}
					else
					{
						NativeHelperBase.ND_BE_NAME = "";
					}
				}
				else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync"))
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Enter:SqlConnection instance is passed  for [" + methodName + "]");
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get enableDBBackendName_Bidge = 1 : ");
						Type type1 = args0.GetType();
						if (type1 == null)
						{
							NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get Enter:SqlConnection instance is passed null for [" + methodName + "]");
							return;
						}

						string fdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						fdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						string backend = NativeHelperBase.getBackendNameForSql(fdout);
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get: MgdExited64 BackendName after tokenize " + backend);
					}
					else
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, " OpenAsync Get ND_BE_NAME  ");
						NativeHelperBase.ND_BE_NAME = "";
					}

				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlConnection.OpenAsync"))
				{

					// The System.Data.SqlClient OpenAsync exit is tested only in the .NET Core
					// branch.
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						Type type1 = args0.GetType();


						if (type1 == null)
						{
                            return;
						}

						string fdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						fdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						// The returned name is used here only for the debug log line.
						string backend = NativeHelperBase.getBackendNameForSql(fdout);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get: MgdExited64 BackendName after tokenize " + backend);
					}
					else
					{
						NativeHelperBase.ND_BE_NAME = "";
					}
				}
				else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
				{
					// Uses the same hash as the entry, so this must stay the command object passed
					// in args0.
					var commandId = (object)args0.GetHashCode();
					int numMatching = 0;
					// Command exits always report status 200.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, 0, null, null, starttime, NativeHelperBase.ND_BE_NAME, ref numMatching, 1, (int)commandId);
				}
				else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				{
					if (args1.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:RedisCache object is passed null ");
						return;
					}

					string method = (string)args0.GetType().GetMethod("GetString")?.Invoke(args0, null);

					int numMatching = 0;
					// The cache exit reports status 200 and ND_BE_NAME with hash 0, matching the 0
					// the cache entry passes.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, 0, null, null, starttime, NativeHelperBase.ND_BE_NAME, ref numMatching, 1, 0);

				}
			}
			else
			{
				// The .NET Framework command exit tests the same three method names as the entry,
				// so OleDb commands are paired by hash as well.
				if (methodName.EndsWith("System.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery") || methodName.EndsWith("System.Data.OleDb.OleDbCommand.ExecuteReader"))
				{
					var commandId = (object)args0.GetHashCode();
					int numMatching = 0;
					// Status 200 is sent on every command exit, together with ND_BE_NAME as both
					// name and backend and the command hash.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, 0, null, null, starttime, NativeHelperBase.ND_BE_NAME, ref numMatching, 1, (int)commandId);
				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DbDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Update"))
				{
					// Adapter exits send no hash, matching the 0 that the adapter entry sends.
					int numMatching = 0;
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, 0, null, null, starttime, NativeHelperBase.ND_BE_NAME,
						ref numMatching, 1, 0);

				}
			}

		}

		/// <summary>
		/// Web request exit. It reports the status and the pipeline phase, runs the cookie
		/// integration at UpdateRequestCache, and frees the TLS data when the outermost request
		/// level unwinds.
		/// </summary>
		public static void handleExitCase_HTTP_ENTRY(string methodName, object args0, object args2, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur, bool isNetCore)
		{
			string httpMethod;
			if (isNetCore)
			{
				httpMethod = "Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync";
			}
			else
			{
				httpMethod = "System.Web.HttpRuntime.ProcessRequestNotificationPrivate";
			}

			// This is the same runtime-dependent method name that handleEntryCase_HTTP_ENTRY
			// tests, so the entry's raise and this exit's decrease follow the same method.
			if (methodName.EndsWith(httpMethod))
			{
				try
				{
					int status = 0;

					// The outer try covers the whole branch. An exception not caught by an inner
					// try lands in the last catch and skips every step still left.
					HttpContext context = (HttpContext)args2;
					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Leave:HttpContext is passed null for method: [" + methodName + "]");
						return;
					}
					// A null Response throws here into the outer catch. For that call, neither the
					// exit report nor the depth decrease happens.
					status = context.Response.StatusCode;
					string reqPhaseName = null;

					try
					{
						// The current notification is turned into its hex text to look up the
						// phase name. An unmapped value leaves reqPhaseName null.
						if (context.CurrentNotification.ToString("X") != null && RequestNotificationPhaseMap.ContainsKey(context.CurrentNotification.ToString("X")))
						{
							// For example, CurrentNotification 0x80 formats to "00000080" and
							// gives ExecuteRequestHandler. A value with no entry, such as
							// "00000081", leaves reqPhaseName null.
							reqPhaseName = RequestNotificationPhaseMap[context.CurrentNotification.ToString("X")];
						}

						// The integration runs only at the UpdateRequestCache phase. It reads the
						// cookie only when the native flag enableNVNDFlag is 1.
						if (reqPhaseName == "UpdateRequestCache")
						{
							string url = "";
							string headers = "";
							string callerName = "";
							// The cookie fields stay empty when the native flag is not 1. The
							// integration call still runs, with an empty caller name.
							if (NativeMethods.enableNVNDFlag() == 1)
							{
								NativeHelperBase.GetNDNVCookie(context, ref url, ref headers, ref callerName);
							}
							// The integration gets the context, tlsData, the caller name and the
							// response status read earlier.
							NativeHelperBase.ND_NF_ND_NV_Integeration(context, tlsData, callerName, status);
						}
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						// The log reads CurrentNotification again. If that property throws, the
						// exception goes on to the outer catch.
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: context.CurrentNotification is [" + context.CurrentNotification.ToString("X") + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);
					}

					try
					{
						int numMatching = 0;
						// The phase name goes in the eighth position. A null phase is passed as
						// null.
						NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", status, dur, 0, reqPhaseName, null, starttime,
						null, ref numMatching, 0, 0);
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						// Only a debug line with the method name is written. The exception message
						// is not logged.
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Leave:currentNotification for method: [" + methodName + "]");
					}

					try
					{
						// The depth is lowered before it is read. TLS data is freed only when no
						// nested entry is still open on this thread and the native side has
						// flagged the end.
						HelperThreadLocal.reduceHelperDepth();
						// getHelperDepth's result is cast to IntPtr and then narrowed to int
						// before it is compared.
						int helperDepth = (int)(IntPtr)HelperThreadLocal.getHelperDepth();
						int endfpflag = NativeMethods.getEndfpFlag(tlsData);
						// For example, one open request entry gives depth 1, which becomes 0 after
						// the decrease, and TLS data is freed if getEndfpFlag returns 1. If a
						// nested entry is still open, the depth stays at 1 or more and nothing is
						// freed.
						if (helperDepth <= 0 && endfpflag == 1)
						{
							NativeMethods.freeTLSData(tlsData);
						}
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: tlsData: [" + tlsData.ToString("X") + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);
					}
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: tlsData: [" + tlsData.ToString("X") + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);
				}
			}
			else if (methodName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
			{
				int status = 0;
				// The classic exit takes the worker request from args0, as the classic entry did.
				HttpWorkerRequest context = (HttpWorkerRequest)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Leave:HttpContext is passed null for method: [" + methodName + "]");
					return;
				}

				// 209 is reported when no status code was placed in the logical call context.
				if (CallContext.LogicalGetData("StatusCode") == null)
				{
					status = 209;
				}
				else
				{
					// The value stored under StatusCode must be a boxed int. Any other type makes
					// this unboxing cast throw.
					status = (int)CallContext.LogicalGetData("StatusCode");
				}


				int numMatching1 = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", status, dur, 0, null, null, starttime,
				null, ref numMatching1, 0, 0);

				// Unlike the integrated branch, these steps have no try. An exception from the
				// native report skips the depth decrease.
				HelperThreadLocal.reduceHelperDepth();
				var helperDepth = ((IntPtr)HelperThreadLocal.getHelperDepth()).ToInt32();
				var endfpflag = NativeMethods.getEndfpFlag(tlsData);
				if (helperDepth <= 0 && endfpflag == 1)
				{
					NativeMethods.freeTLSData(tlsData);
				}
			}
		}

		/// <summary>
		/// Fallback exit for hooked methods with no special handling. It reports timing only.
		/// </summary>
		public static void handleExitCase_default(ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			// The report has an empty name, status -1 and call type 0, with 0 in both trailing
			// positions.
			int numMatching = 0;
			NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
		}

		#region handleEntryCase_ASYNC_CALL
		/// <summary>
		/// Async and logging entry. It carries a request's TLS data across thread-pool and I/O
		/// scheduler hops, injects correlation headers into outgoing HttpWebRequests, and forwards
		/// logged exceptions.
		/// </summary>
		public static void handleEntryCase_ASYNC_CALL(string methodName, object args0, object args1, object args3, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			// This is the queuing side. It stores the current tlsData under the callback's hash,
			// so the worker thread can pick it up, and it makes no report.
			if (methodName.EndsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper"))
			{
				// A thread with no transaction has nothing to hand over, so nothing is stored.
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				object connArgs = args0;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null");
					return;
				}

				// The callback's hash code is the only link between the queuing thread and the
				// thread that runs it, so both sides must hash the same object.
				var timerCallback = connArgs.GetHashCode();
				// For example, a thread holding tlsData T queues a callback whose hash is 5120, so
				// the map gets 5120 -> T. The worker that later runs a work item hashing to 5120
				// takes T and removes the entry.
				lock (lockObject)
				{
					// A key already present is replaced, so the latest queued item with that hash
					// wins.
					if (!NativeHelperBase.async_op_hashmap.ContainsKey(timerCallback))
					{
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
					else
					{
						// Remove followed by Add has the same effect as assigning through the
						// indexer: the newer tlsData replaces the older one.
						NativeHelperBase.async_op_hashmap.Remove(timerCallback);
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
				}
			}

			else if (methodName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
			{
				// The worker side does not test tlsData first, because its value is replaced by
				// whatever the map holds for this work item.
				object connArgs = args0;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP ExecuteWorkItem- 0th argument passed null");
					return;
				}
				var timerCallback = connArgs.GetHashCode();
				// check in global map, if there, fetch tlsData and remove from global map
				lock (lockObject)
				{
					// TryGetValue sets tlsData to zero when the key is missing. The zero check
					// below then ends the handler.
					NativeHelperBase.async_op_hashmap.TryGetValue(timerCallback, out tlsData);
					// The entry is removed once taken, so each queued item hands its TLS data over
					// once.
					NativeHelperBase.async_op_hashmap.Remove(timerCallback);
				}

				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				// The worker thread takes on the request's TLS data. The exit handler for
				// ExecuteWorkItem lowers the depth again.
				HelperThreadLocal.incrementHelperDepth(methodName);
				// The worker thread keeps the request's TLS data from here on. The depth was
				// already raised before it was set.
				HelperThreadLocal.setTlsData(tlsData);
			}
			else if (methodName.EndsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow"))
			{
				// The IOThreadScheduler path stores under the hash of args1, the callback, rather
				// than args0.
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}
				object connArgs = args1;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP [" + methodName + "] 1st argument passed null");
					return;
				}
				var timerCallback = connArgs.GetHashCode();
				lock (lockObject)
				{
					if (!NativeHelperBase.async_op_hashmap.ContainsKey(timerCallback))
					{
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
					else
					{
						NativeHelperBase.async_op_hashmap.Remove(timerCallback);
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
				}
			}
			else if (methodName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest"))
			{
				// OnBeginRequest consumes an entry as ExecuteWorkItem does. It takes the tlsData
				// stored under the hash of args0 and removes that entry.
				object connArgs = args0;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP [" + methodName + "] 0th argument passed null for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]");
					return;
				}
				var timerCallback = connArgs.GetHashCode();
				// check in global map, if there, fetch tlsData and remove from global map
				lock (lockObject)
				{
					NativeHelperBase.async_op_hashmap.TryGetValue(timerCallback, out tlsData);
					NativeHelperBase.async_op_hashmap.Remove(timerCallback);
				}

				if (tlsData == System.IntPtr.Zero)
				{
					// For WCF requests that had no queued entry, the TLS data is looked up from
					// the bridge context items.
					tlsData = NativeHelperBase.getTlsData_from_Bridge_Context_Items(methodName);
					if (tlsData == System.IntPtr.Zero)
					{
						return;
					}
				}

				// Here the TLS data is set before the depth is raised, the reverse of the
				// ExecuteWorkItem order.
				HelperThreadLocal.setTlsData(tlsData);
				HelperThreadLocal.incrementHelperDepth(methodName);
				threadLocalData.Value.responseObject = args0;
				// The object is recorded as IQ_HTTP_WEB_REQUEST. A later exception whose message
				// contains 503 then sets StatusCode by reflection, if the async result has an int
				// property of that name.
				threadLocalData.Value.responseType = (int)DBInt.IQ_HTTP_WEB_REQUEST;
				int numMatching = 0;
				// The entry report has an empty name and 1 in the thirteenth position. The
				// OnBeginRequest exit lowers the depth and then closes it.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
								null, ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
			{
				// Outgoing request streams are tagged only while a transaction is active on this
				// thread.
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				HttpWebRequest context = (HttpWebRequest)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "HttpWebRequest instance is passed null for tlsData: [" + tlsData.ToString("X") + "] for method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]");
					return;
				}

				int configBackendName = NativeHelperBase.get_configBackendName();

				// getBackendName derives the backend from the request and from the naming mode
				// that get_configBackendName returned.
				string backend = NativeHelperBase.getBackendName(context, configBackendName);

				// Native code builds the outgoing correlation value for this backend. A zero
				// pointer means no header is added.
				IntPtr header = NativeMethods.getCallOutInfoHeader(tlsData, backend);
				if (header == System.IntPtr.Zero)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_CORE, "getCallOutInfoHeader returned null for tlsData: [" + tlsData.ToString("X") + "] for method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]");
				}
				else
				{
					// The native header is read as a null-terminated ANSI string. An empty result
					// adds no header.
					String hf = Marshal.PtrToStringAnsi(header);

					if (!string.IsNullOrEmpty(hf))
					{
						// An existing value is removed first, so the request carries only this
						// service's header.
						context.Headers.Remove("QualatraNDFPInstance");
						context.Headers.Add("QualatraNDFPInstance", hf);
					}
				}

				int numMatching = 0;
				threadLocalData.Value.responseObject = args0;
				threadLocalData.Value.responseType = (int)responseType.HttpWebRequest;
				// The request-stream entry puts the backend in the eleventh position. The
				// GetRequestStream exit closes this report.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					backend, ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("log4net.ILog.Info") || methodName.EndsWith("log4net.ILog.Error"))
			{
				// log4net Info and Error calls are reported only inside a transaction.
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				// The cast needs args3 to be a string or null. Any other type throws.
				string logInfoMsg = (string)args3;
				// The message is recorded as this thread's last object under HighIQRequest. The
				// report itself carries no message text.
				threadLocalData.Value.responseObject = args3;
				threadLocalData.Value.responseType = (int)responseType.HighIQRequest;

				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("NLog.Logger.Error"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}
				// The native setting decides whether exception details are sent. The report at the
				// end runs either way, except when the setting is on and args1 is null.
				if (NativeMethods.enableStackTraceFromPH_Bridge() == 1)
				{
					object arg = args1;
					if (arg == null)
					{
						return;
					}
					// Only arguments whose type name contains "Exception" are cast and forwarded.
					if (arg.GetType().ToString().Contains("Exception"))
					{
						// The test is on the type-name text. A type whose name contains Exception
						// but that does not derive from Exception makes this cast throw.
						Exception ex = (Exception)arg;
						// Frame 0 of the exception's own trace gives the file, line and method
						// where it was thrown.
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						// An exception that was never thrown has no frames, so frame is null.
						int lstLineNo = frame?.GetFileLineNumber() ?? 0;
						string lstFilename = frame?.GetFileName();
						string LstMethod = frame?.GetMethod().Name.ToString();
						System.Type lstClass = frame?.GetMethod().DeclaringType;

						// For example, an exception thrown in MyApp.Orders.Save gives
						// "MyApp.Orders.Save". With no frame, both parts are null and the text is
						// just ".".
						string lstMethod = lstClass?.ToString() + "." + LstMethod;

						// A missing file name is sent as "FileName". A missing inner exception is
						// sent as "ExceptionCause:-".
						if (ex.InnerException == null && lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (ex.InnerException == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
						else
						{
							// When both an inner exception and a file name are present, the inner
							// exception's full ToString text, including its own stack, is sent as
							// the cause.
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
					}
				}

				// The object is recorded under IQ_HTTP_REQUEST_MSG. A later exception whose
				// message contains 503 then tries an int StatusCode property on the logged
				// exception object.
				threadLocalData.Value.responseObject = args1;
				threadLocalData.Value.responseType = (int)DBInt.IQ_HTTP_REQUEST_MSG;
				int numMatching = 0;
				// The entry is reported with 0 in the thirteenth position, while its exit passes
				// 1.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				// The Enterprise Library branch follows the NLog path. The difference is that it
				// logs a null args1 before returning.
				if (NativeMethods.enableStackTraceFromPH_Bridge() == 1)
				{
					object arg = args1;
					if (arg == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:Exception instance is passed null");
						return;
					}
					if (arg.GetType().ToString().Contains("Exception"))
					{
						Exception ex = (Exception)arg;
						StackTrace st = new StackTrace(ex, true);
						StackFrame[] sf = st.GetFrames();
						int count = st.FrameCount;
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						// An exception that was never thrown has no frames, so frame is null.
						int lstLineNo = frame?.GetFileLineNumber() ?? 0;
						string lstFilename = frame?.GetFileName();
						string LstMethod = frame?.GetMethod().Name.ToString();
						// Here lstClass is kept as text, so calling ToString on it later returns
						// the same text.
						string lstClass = frame?.GetMethod().DeclaringType.ToString();

						string lstMethod = lstClass + "." + LstMethod;

						if (ex.InnerException == null && lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (ex.InnerException == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
						else
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
					}
				}

				threadLocalData.Value.responseObject = args1;
				threadLocalData.Value.responseType = (int)DBInt.IQ_HTTP_REQUEST_MSG;
				int numMatching = 0;
				// The closing entry report is the same as the one in the NLog branch.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 0, 0);
			}
		}
		#endregion handleEntryCase_ASYNC_CALL

		#region handleEntryCase_HTTP_CALLOUT
		/// <summary>
		/// Outgoing HTTP entry. It picks HttpClient or HttpWebRequest by the instance type, adds
		/// the correlation header and reports the call against its backend.
		/// </summary>
		public static void handleEntryCase_HTTP_CALLOUT(string methodName, object args0, object args1, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			// The branch is chosen by the instance type, not by the method name. args0 is the
			// client, the handler or the web request.
			Type type1 = args0.GetType();
			if (type1 == null)
			{
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Type of args0 returned as null so breaking.");
				return;
			}

			bool isHttpClient = false;
			// The test is on the instance type, so a subclass of HttpClient is handled on the
			// HttpWebRequest path.
			if (type1.FullName.EndsWith("System.Net.Http.HttpClient") || type1.FullName.EndsWith("System.Net.Http.HttpClientHandler"))
			{
				// FullName.EndsWith matches these two type names, or any name ending in one of
				// them.
				isHttpClient = true;
			}

			if (isHttpClient)
			{
				if (methodName.EndsWith("System.Net.Http.HttpClient.SendAsync") || methodName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync"))
				{
					// SendAsync's request message is args1. A null message passes the cast and is
					// then logged.
					HttpRequestMessage context = (HttpRequestMessage)args1;

					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:HttpRequestMessage passed null");
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					// getBackendNameForHttpClient works from the request message and the
					// configured naming mode.
					string backend = NativeHelperBase.getBackendNameForHttpClient(context, configBackendName);
					IntPtr header = NativeMethods.getCallOutInfoHeader(tlsData, backend);
					if (header == System.IntPtr.Zero)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_CORE, "getCallOutInfoHeader returned null for method: " + methodName);
					}
					else
					{
						String hf = Marshal.PtrToStringAnsi(header);

						if (!string.IsNullOrEmpty(hf))
						{
							// Remove is called only when the header is present. The new value is
							// then added once.
							if (context.Headers.Contains("QualatraNDFPInstance"))
							{
								context.Headers.Remove("QualatraNDFPInstance");
							}
							context.Headers.Add("QualatraNDFPInstance", hf);
						}
					}

					// status starts at 0 and fills the by-ref count position. It is not the HTTP
					// status.
					int status = 0;
					threadLocalData.Value.responseObject = args1;
					// The request message is recorded under the HttpRequestMessage kind. It is the
					// object printExceptionMessage works on if an exception whose message contains
					// 503 follows on this thread.
					threadLocalData.Value.responseType = (int)responseType.HttpRequestMessage;

					// Status 200 is passed at entry. The real status is not known yet.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", 200, startTime, 0, null, null, startTime,
					backend, ref status, 2, 0);
				}
			}
			else
			{
				if (methodName.EndsWith("System.Net.HttpWebRequest.GetResponse") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
				{
					// The HttpWebRequest path needs a transaction on this thread. Without one it
					// returns before building a header or reporting.
					if (tlsData == System.IntPtr.Zero)
					{
						return;
					}

					HttpWebRequest context = (HttpWebRequest)args0;
					if (context == null)
					{
						return;
					}
					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendName(context, configBackendName);


					IntPtr header = NativeMethods.getCallOutInfoHeader(tlsData, backend);
					if (header == System.IntPtr.Zero)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_CORE, "getCallOutInfoHeader returned null for method: " + methodName);
					}
					else
					{
						String hf = Marshal.PtrToStringAnsi(header);

						if (!string.IsNullOrEmpty(hf))
						{
							// HttpWebRequest headers are replaced by Remove and then Add. Remove
							// does nothing when the header is absent.
							context.Headers.Remove("QualatraNDFPInstance");
							context.Headers.Add("QualatraNDFPInstance", hf);
						}
					}

					int status = 0;
					threadLocalData.Value.responseObject = args0;
					threadLocalData.Value.responseType = (int)responseType.HttpWebRequest;

					// Status 200 and 2 in the thirteenth position are passed at entry, as in the
					// HttpClient branch.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", 200, startTime, 0, null, null, startTime,
					backend, ref status, 2, 0);

					// Called after the entry report, with the same request and TLS data.
					NativeHelperBase.getpropogationheader(args0, tlsData);
				}
			}
		}

        #endregion handleEntryCase_HTTP_CALLOUT

        /// <summary>
        /// Async exit. It closes the matching entry reports and lowers the helper depth raised by
        /// ExecuteWorkItem and OnBeginRequest.
        /// </summary>
        public static void handleExitCase_ASYNC_CALL(string methodName, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			// This closes the request-stream entry report, with 1 in the thirteenth position, as
			// the entry passed.
			if (methodName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") ||
				 methodName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
			{
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null,
				ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
			{
				// ExecuteWorkItem made no report on entry, so its exit only lowers the depth it
				// raised. The TLS data set on the worker is left in place.
				HelperThreadLocal.reduceHelperDepth();
			}
			else if (methodName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest"))
			{
				// The depth is lowered before the OnBeginRequest entry report is closed.
				HelperThreadLocal.reduceHelperDepth();

				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime,
				null, ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("NLog.Logger.Error"))
			{
				int numMatching = 0;
				// The NLog and Enterprise Library exits close their entry reports with identical
				// arguments.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null, ref numMatching, 1, 0);
			}
			else if (methodName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
			{
				int numMatching = 0; NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null, ref numMatching, 1, 0);
			}

		}

		/// <summary>
		/// Outgoing HTTP exit. The "CallOutDone" header marks a request as already counted. Only
		/// the first exit seen for a given request object passes callTypeFlag 1.
		/// </summary>
		public static void handleExitCase_HTTP_CALLOUT(string methodName, object args0, object args1, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			// The same instance-type test as the entry picks HttpClient or HttpWebRequest.
			Type type1 = args0.GetType();
			if (type1 == null)
			{
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Type of args0 returned as null so breaking.");
				return;
			}
			bool isHttpClient = false;
			if (type1.FullName.EndsWith("System.Net.Http.HttpClient") || type1.FullName.EndsWith("System.Net.Http.HttpClientHandler"))
			{
				isHttpClient = true;
			}

			if (isHttpClient)
			{
				if (methodName.EndsWith("System.Net.Http.HttpClient.SendAsync") || methodName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync"))
				{
					HttpRequestMessage context = (HttpRequestMessage)args1;
					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:HttpClient instance is passed null");
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendNameForHttpClient(context, configBackendName);
					int callTypeFlag = 0;
					// For example, when the same message reaches this exit twice, the first exit
					// finds no CallOutDone, adds it and sends flag 1. The second exit finds the
					// header and sends 0.
					if (!context.Headers.Contains("CallOutDone"))
					{
						callTypeFlag = 1;
						context.Headers.Add("CallOutDone", "1");
					}

					// status here is only the by-ref count argument, starting at 0.
					int status = 0;
					// RequestUri.OriginalString is reported as the call URL. A null RequestUri
					// throws here.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, backend, 200, dur, callTypeFlag, context.RequestUri.OriginalString, null, starttime,
					backend, ref status, 1, 0);
				}
			}
			else
			{
				if (methodName.EndsWith("System.Net.HttpWebRequest.GetResponse") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
				{
					HttpWebRequest context = (HttpWebRequest)args0;
					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Leave:HttpWebRequest instance is passed null for System.Net.HttpWebRequest.GetResponse");
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendName(context, configBackendName);
					int callTypeFlag = 0;
					// Headers.Get returns null for an absent header. The first exit therefore adds
					// CallOutDone and sets the flag.
					if (String.IsNullOrEmpty(context.Headers.Get("CallOutDone")))
					{
						callTypeFlag = 1;
						context.Headers.Add("CallOutDone", "1");
					}

					int status = 0;
					// The original request URI text fills the eighth position, and the backend is
					// sent as both name and backend.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, backend, 200, dur, callTypeFlag, context.RequestUri.OriginalString, null, starttime,
					backend, ref status, 1, 0);
				}
			}
		}
		
		/// <summary>
		/// 32-bit SQL callout entry. It covers the same methods as the 64-bit one but passes no
		/// backend name and no recording status.
		/// </summary>
		public static void handleEntryCase_SQL_CALLOUT32(string methodName, object args0, object args1, ref IntPtr tlsData, UInt32 finfoPtr, long startTime, bool isNetCore)
		{
			// The 32-bit callout entry keeps the runtime split. It records nothing for
			// printExceptionMessage and handles no RabbitMQ names.
			if (isNetCore)
			{
				if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				{
					if (args1.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:RedisCache object is passed null ");
						return;
					}

					// In the cache branch the hash is taken from args1, the cache key, and sent as
					// the last argument.
					var command = (object)args1.GetHashCode();

					string method = (string)args0.GetType().GetMethod("GetString")?.Invoke(args0, null);


					int numMatching = 0;
					// ND_BE_NAME is reported as the name, and no backend is passed.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, NativeHelperBase.ND_BE_NAME, -1, startTime, 0, null, null, startTime, null,
						ref numMatching, 0, (int)command);

				}

				//call for SqlCommand
				else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
				{
					Type type1 = args0.GetType();
					if (type1 == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
						return;
					}
					// As in the 64-bit branch, a command type without CommandText throws here.
					string query = (string)type1.GetProperty("CommandText").GetValue(args0, null);
					string param = null;
					try
					{
						param = NativeHelperBase.GetParameterValueForSql(args0,"Microsoft.Data.SqlClient.SqlParameterCollection");
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
					}

					if (!string.IsNullOrEmpty(query) && query.Length > 2048)
					{
						query = query.Substring(0, 2048);
					}

					int numMatching = 0;
					// The hash is computed inline from args0, the same object the 32-bit exit
					// hashes for commands.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, param, startTime, null,
						ref numMatching, 0, args0.GetHashCode());

				}
			}
			else
			{
				// Open stores the SQL Server backend name and makes no report.
				if (methodName.EndsWith("System.Data.SqlClient.SqlConnection.Open") || methodName.EndsWith("System.Data.Common.DbConnection.Open"))
				{
					NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_SQL_POSTION);
				}

				// The Open test above has no else, so this chain is still evaluated after a
				// connection open, where no name matches.
				if (methodName.EndsWith("System.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery") || methodName.EndsWith("System.Data.OleDb.OleDbCommand.ExecuteReader"))
				{
					// The hash is taken before the type check, from args0.
					var command = args0.GetHashCode();
					Type type1 = args0.GetType();

					if (type1 == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
						return;
					}

					string param = null;
					string query = null;
					PropertyInfo cmdProp = type1.GetProperty("CommandText");
					if (cmdProp != null)
					{
						query = (string)cmdProp.GetValue(args0, null);
					}
					// The command text is written to the log at error level on every call, before
					// the parameters are read.
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "SQLCALLOUT-CommandText:" + query);

					try
					{
						param = NativeHelperBase.GetParameterValueForSql(args0,"System.Data.SqlClient.SqlParameterCollection");
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
					}

					if (!string.IsNullOrEmpty(query) && query.Length > 2048)
					{
						query = query.Substring(0, 2048);
					}
					int numMatching = 0;
					// No backend is sent and the thirteenth position is 0. The last argument is
					// the command hash.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, param, startTime, null,
						ref numMatching, 0, (int)command);
				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DbDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Update"))
				{
					if (args0.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
						return;
					}

					string castedObject1 = "";
					castedObject1 = NativeHelperBase.GetPropertyValues(args0);

					if (!string.IsNullOrEmpty(castedObject1) && castedObject1.Length > 2048)
					{
						castedObject1 = castedObject1.Substring(0, 2048);
					}

					int numMatching = 0;
					// Adapter calls report the property text with hash 0, with no backend and no
					// parameters.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, castedObject1, -1, startTime, 0, null, null, startTime, null,
						ref numMatching, 0, 0);
				}
			}
		}

		/// <summary>
		/// 32-bit variant of handleEntryCase_ASYNC_CALL. It passes the same TLS data across threads
		/// but leaves the per-thread response object unchanged.
		/// </summary>
		public static void handleEntryCase_ASYNC_CALL32(string methodName, object args0, object args1, object args3, ref IntPtr tlsData, UInt32 finfoPtr, long startTime)
		{
			// The 32-bit async entry uses the same hash map and lock as the 64-bit one, so items
			// queued by either form can be taken by either form.
			if (methodName.EndsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				object connArgs = args0;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null");
					return;
				}

				var timerCallback = connArgs.GetHashCode();
				// The same overwrite rule applies: a second item with an equal hash replaces the
				// stored tlsData.
				lock (lockObject)
				{
					if (!NativeHelperBase.async_op_hashmap.ContainsKey(timerCallback))
					{
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
					else
					{
						NativeHelperBase.async_op_hashmap.Remove(timerCallback);
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
				}
			}
			else if (methodName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
			{
				object connArgs = args0;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP ExecuteWorkItem- 0th argument passed null");
					return;
				}
				var timerCallback = connArgs.GetHashCode();
				// check in global map, if there, fetch tlsData and remove from global map
				lock (lockObject)
				{
					// A missing key leaves tlsData zero, and the zero test that follows ends the
					// handler.
					NativeHelperBase.async_op_hashmap.TryGetValue(timerCallback, out tlsData);
					NativeHelperBase.async_op_hashmap.Remove(timerCallback);
				}

				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				HelperThreadLocal.incrementHelperDepth(methodName);
				// The worker thread takes on the request's TLS data after the depth increase.
				HelperThreadLocal.setTlsData(tlsData);
			}
			else if (methodName.EndsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}
				// This entry is keyed by args1, the scheduled callback.
				object connArgs = args1;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP [" + methodName + "] 1st argument passed null");
					return;
				}
				var timerCallback = connArgs.GetHashCode();
				lock (lockObject)
				{
					if (!NativeHelperBase.async_op_hashmap.ContainsKey(timerCallback))
					{
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
					else
					{
						NativeHelperBase.async_op_hashmap.Remove(timerCallback);
						NativeHelperBase.async_op_hashmap.Add(timerCallback, tlsData);
					}
				}
			}
			else if (methodName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest"))
			{
				object connArgs = args0;
				if (connArgs == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "AsyncOP [" + methodName + "] 0th argument passed null for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]");
					return;
				}
				var timerCallback = connArgs.GetHashCode();
				// check in global map, if there, fetch tlsData and remove from global map
				lock (lockObject)
				{
					NativeHelperBase.async_op_hashmap.TryGetValue(timerCallback, out tlsData);
					NativeHelperBase.async_op_hashmap.Remove(timerCallback);
				}

				if (tlsData == System.IntPtr.Zero)
				{
					// When no entry was stored, the bridge context items are the fallback source
					// of tlsData.
					tlsData = NativeHelperBase.getTlsData_from_Bridge_Context_Items(methodName);
					if (tlsData == System.IntPtr.Zero)
					{
						return;
					}
				}

				HelperThreadLocal.setTlsData(tlsData);
				HelperThreadLocal.incrementHelperDepth(methodName);
				int numMatching = 0;
				// Unlike the 64-bit form, this report passes 0 in the thirteenth position and
				// records no object.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
								null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				HttpWebRequest context = (HttpWebRequest)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "HttpWebRequest instance is passed null for tlsData: [" + tlsData.ToString("X") + "] for method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]");
					return;
				}

				int configBackendName = NativeHelperBase.get_configBackendName();

				// Backend naming and header injection work as in the 64-bit request-stream branch.
				string backend = NativeHelperBase.getBackendName(context, configBackendName);

				IntPtr header = NativeMethods.getCallOutInfoHeader(tlsData, backend);
				if (header == System.IntPtr.Zero)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_CORE, "getCallOutInfoHeader returned null for tlsData: [" + tlsData.ToString("X") + "] for method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "]");
				}
				else
				{
					String hf = Marshal.PtrToStringAnsi(header);

					if (!string.IsNullOrEmpty(hf))
					{
						context.Headers.Remove("QualatraNDFPInstance");
						context.Headers.Add("QualatraNDFPInstance", hf);
					}
				}

				int numMatching = 0;
				// The 32-bit request-stream report sends no backend.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("log4net.ILog.Info") || methodName.EndsWith("log4net.ILog.Error"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				string logInfoMsg = (string)args3;

				int numMatching = 0;
				// log4net calls are reported with no message and no recorded object.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("NLog.Logger.Error"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}
				if (NativeMethods.enableStackTraceFromPH_Bridge() == 1)
				{
					object arg = args1;
					if (arg == null)
					{
						return;
					}
					if (arg.GetType().ToString().Contains("Exception"))
					{
						// The frame is extracted the same way as in the 64-bit NLog branch.
						Exception ex = (Exception)arg;
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						// An exception that was never thrown has no frames, so frame is null.
						int lstLineNo = frame?.GetFileLineNumber() ?? 0;
						string lstFilename = frame?.GetFileName();
						string LstMethod = frame?.GetMethod().Name.ToString();
						System.Type lstClass = frame?.GetMethod().DeclaringType;

						string lstMethod = lstClass?.ToString() + "." + LstMethod;

						if (ex.InnerException == null && lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (ex.InnerException == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
						else
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
					}
				}

				int numMatching = 0;
				// The report runs whether or not exception details were sent, except when the
				// setting is on and args1 is null.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				if (NativeMethods.enableStackTraceFromPH_Bridge() == 1)
				{
					object arg = args1;
					if (arg == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:Exception instance is passed null");
						return;
					}
					if (arg.GetType().ToString().Contains("Exception"))
					{
						Exception ex = (Exception)arg;
						StackTrace st = new StackTrace(ex, true);
						StackFrame[] sf = st.GetFrames();
						int count = st.FrameCount;
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						// An exception that was never thrown has no frames, so frame is null.
						int lstLineNo = frame?.GetFileLineNumber() ?? 0;
						string lstFilename = frame?.GetFileName();
						string LstMethod = frame?.GetMethod().Name.ToString();
						string lstClass = frame?.GetMethod().DeclaringType.ToString();

						string lstMethod = lstClass + "." + LstMethod;

						if (ex.InnerException == null && lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (ex.InnerException == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, "ExceptionCause:-");
						}
						else if (lstFilename == null)
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, "FileName", ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
						else
						{
							NativeMethods.sendStackTraceDetails(tlsData, ex.StackTrace, lstFilename, ex.GetType().ToString(), lstClass?.ToString(), ex.Message, lstMethod, lstLineNo, ex.InnerException.ToString());
						}
					}
				}

				int numMatching = 0;
				// The entry report is the same as in the NLog branch, with 0 in the thirteenth
				// position.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime,
					null, ref numMatching, 0, 0);
			}
		}


		/// <summary>
		/// 32-bit variant of handleEntryCase_HTTP_CALLOUT. It passes no backend to the report.
		/// </summary>
		public static void handleEntryCase_HTTP_CALLOUT32(string methodName, object args0, object args1, ref IntPtr tlsData, UInt32 finfoPtr, long startTime)
		{

			// This uses the same type test as the 64-bit outgoing HTTP entry.
			Type type1 = args0.GetType();
			if (type1 == null)
			{
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Type of args0 returned as null so breaking.");
				return;
			}

			bool isHttpClient = false;
			if (type1.FullName.EndsWith("System.Net.Http.HttpClient") || type1.FullName.EndsWith("System.Net.Http.HttpClientHandler"))
			{
				isHttpClient = true;
			}

			if (isHttpClient)
			{
				if (methodName.EndsWith("System.Net.Http.HttpClient.SendAsync") || methodName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync"))
				{
					HttpRequestMessage context = (HttpRequestMessage)args1;

					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:HttpRequestMessage passed null");
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendNameForHttpClient(context, configBackendName);

					IntPtr header = NativeMethods.getCallOutInfoHeader(tlsData, backend);
					if (header == System.IntPtr.Zero)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_CORE, "getCallOutInfoHeader returned null for method: " + methodName);
					}
					else
					{
						String hf = Marshal.PtrToStringAnsi(header);

						if (!string.IsNullOrEmpty(hf))
						{
							context.Headers.Remove("QualatraNDFPInstance");
							// The header is removed and added without checking for it first.
							// HttpHeaders.Remove returns false when the header is absent.
							context.Headers.Add("QualatraNDFPInstance", hf);
						}
					}

					int numMatching = 0;
					// The report has status 200 and no backend, with 0 where the 64-bit form
					// passes 2.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", 200, startTime, 0, null, null, startTime,
							null, ref numMatching, 0, 0);
				}
			}
			else
			{
				if (methodName.EndsWith("System.Net.HttpWebRequest.GetResponse") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
				{
					// With no transaction on this thread, the handler returns without a report.
					if (tlsData == System.IntPtr.Zero)
					{
						return;
					}

					HttpWebRequest context = (HttpWebRequest)args0;
					if (context == null)
					{
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendName(context, configBackendName);

					IntPtr header = NativeMethods.getCallOutInfoHeader(tlsData, backend);
					if (header == System.IntPtr.Zero)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_CORE, "getCallOutInfoHeader returned null for method: " + methodName);
					}
					else
					{
						String hf = Marshal.PtrToStringAnsi(header);

						if (!string.IsNullOrEmpty(hf))
						{
							context.Headers.Remove("QualatraNDFPInstance");
							context.Headers.Add("QualatraNDFPInstance", hf);
						}
					}

					int numMatching = 0;
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", 200, startTime, 0, null, null, startTime,
						null, ref numMatching, 0, 0);

					// As in the 64-bit form, getpropogationheader runs after the entry report,
					// with the same request and tlsData.
					NativeHelperBase.getpropogationheader(args0, tlsData);
				}
			}
		}

		/// <summary>
		/// Same as handleEntryCase_PG, and it also takes a UInt64 finfoPtr.
		/// </summary>
		public static void handleEntryCase_PG32(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			if (methodName.EndsWith("Npgsql.NpgsqlConnection.Open"))
			{
				NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_POSTGRES_POSTION);
			}
			else if (methodName.EndsWith("Npgsql.NpgsqlCommand.ExecuteReader"))
			{
				Type type1 = args0.GetType();
				if (type1 == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
					return;
				}

				// As in the 64-bit form, a missing CommandText property throws here.
				string query = (string)type1.GetProperty("CommandText").GetValue(args0, null);

				string param = null;
				try
				{
					param = NativeHelperBase.GetParameterValueForPGSql(args0);
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();

					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
				}

				if (!string.IsNullOrEmpty(query) && query.Length > 2048)
				{
					query = query.Substring(0, 2048);
				}
				
				

                int numMatching = 0;
				// The command hash ties this entry to handleExitCase_PG32, which hashes the same
				// object.
				var command = (object)args0.GetHashCode();
                threadLocalData.Value.responseObject = args0;
				threadLocalData.Value.responseType = (int)responseType.SqlPreparedStatement;

                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, (int)DBInt.DB_CALL_READ, null, param, startTime, NativeHelperBase.ND_BE_NAME,
                    ref numMatching, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, (int) command);
            }
        }

		/// <summary>
		/// Same as handleEntryCase_Mongo.
		/// </summary>
		public static void handleEntryCase_Mongo32(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync")
				)
			{
				Type type1 = args0.GetType();
				if (type1 == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "instance is passed null for [" + methodName + "]");
					return;
				}

				var collectionNamespaceProperty2 = type1.GetProperty("CollectionNamespace");
				var collectionNamespaceValue =
					collectionNamespaceProperty2.GetValue(args0, null);

				if (collectionNamespaceValue == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "collectionNamespace is passed null for [" + methodName + "]");
					return;
				}

				var fullNameProperty2 = collectionNamespaceValue.GetType().GetProperty("FullName");
				var collection = (string)fullNameProperty2.GetValue(collectionNamespaceValue, null);
				NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "inside mgdentered: collection: " + collection);

				// For example, UpdateManyAsync on shop.orders gives shop.orders_UPDATE.
				string operationName = collection;
				if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync"))
					operationName = operationName + "_INSERT";
				else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync"))
					operationName = operationName + "_REPLACE";
				else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
					operationName = operationName + "_UPDATE";
				else if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync"))
					operationName = operationName + "_DELETE";

				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, operationName, -1, startTime, 0, null, null, startTime, null, ref numMatching, 0, 0);
			}
		}

		/// <summary>
		/// 32-bit Oracle entry. It reports the query, and for the managed driver the parameters
		/// too, with no backend name.
		/// </summary>
		public static void handleEntryCase_ORACLE32(string methodName, object args0, ref IntPtr tlsData, UInt32 finfoPtr, long startTime)
		{
			if (methodName.EndsWith("System.Data.OracleClient.OracleConnection.Open"))
			{
				// Open stores the Oracle backend name, as in the 64-bit form.
				NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_ORACLE_POSTION);
			}
			else if (methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
			{

				Type type1 = args0.GetType();
				if (type1 == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
					return;
				}

				string query = null;
				PropertyInfo cmdProp = type1.GetProperty("CommandText");
				if (cmdProp != null)
				{
					query = (string)cmdProp.GetValue(args0, null);
				}

				if (!string.IsNullOrEmpty(query) && query.Length > 2048)
				{
					query = query.Substring(0, 2048);
				}
				int numMatching = 0;
				// The report sends call type 0, no backend, 0 in the thirteenth position and hash
				// 0.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, null, startTime, null,
					ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
			{
				Type type1 = args0.GetType();
				if (type1 == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
					return;
				}

				string query = null;
				PropertyInfo cmdProp = type1.GetProperty("CommandText");
				if (cmdProp != null)
				{
					query = (string)cmdProp.GetValue(args0, null);
				}

				string param = null;
				try
				{
					param = NativeHelperBase.GetParameterValueForOracle(args0);

				}
				catch (Exception ex)
				{
					// This log holds the exception's full stack trace text instead of a single
					// line number.
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "--StackTrace = " + ex.StackTrace);
				}

				if (!string.IsNullOrEmpty(query) && query.Length > 2048)
				{
					query = query.Substring(0, 2048);
				}

				int numMatching = 0;

				// The managed driver's parameters are sent, but no backend is.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, param, startTime, null,
					ref numMatching, 0, 0);
			}

		}

		/// <summary>
		/// 64-bit custom log entry. As in the 32-bit form, but it also records the chosen argument
		/// as a HighIQRequest for printExceptionMessage.
		/// </summary>
		public static void handleEntryCase_CUSTOM_LOG(string methodName, object args0, object args1, object args2, object args3, object args4, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			try
			{
				int loc = NativeMethods.getArgsPosForCustomLog(methodName);
				string customData = null;
				if (loc == 1)
				{
					if (args0.GetType() == typeof(string))
					{
						customData = (string)args0;
						// Each accepted position records the string as this thread's last object
						// under HighIQRequest, before the dump.
						threadLocalData.Value.responseObject = args0;
                        threadLocalData.Value.responseType = (int)responseType.HighIQRequest;
                    }
				}
				else if (loc == 2)
				{
					if (args1.GetType() == typeof(string))
					{
						customData = (string)args1;
						threadLocalData.Value.responseObject = args1;
                        threadLocalData.Value.responseType = (int)responseType.HighIQRequest;
                        // Only position 2 also writes the message to the log at error level.
                        NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "argVaue:" + customData);
					}
				}
				else if (loc == 3)
				{
					if (args2.GetType() == typeof(string))
					{
						customData = (string)args2;
						threadLocalData.Value.responseObject = args2;
                        threadLocalData.Value.responseType = (int)responseType.HighIQRequest;
                    }
				}
				else if (loc == 4)
				{
					if (args3.GetType() == typeof(string))
					{
						customData = (string)args3;
						threadLocalData.Value.responseObject = args3;
                        threadLocalData.Value.responseType = (int)responseType.HighIQRequest;
                    }
				}
				else if (loc == 5)
				{
					if (args4.GetType() == typeof(string))
					{
						customData = (string)args4;
						threadLocalData.Value.responseObject = args4;
                        threadLocalData.Value.responseType = (int)responseType.HighIQRequest;
                    }
				}
				else if (loc > 5 || loc <= 0)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Position of argument in method is greater than 4 or equal to 0 and currently we do not handle for these cases.");
				}
				if (!string.IsNullOrEmpty(customData))
				{
					NativeMethods.dumpLogMessage_Bridge(tlsData, customData);
				}

				int numMatching = 0;
				// This first report runs only if nothing before it in the try threw.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime, null, ref numMatching, 0, 0);
			}
			catch (Exception ex)
			{
				StackTrace st = new StackTrace(ex, true);
				StackFrame frame = st.GetFrame(Convert.ToInt32(0));
				int line = frame.GetFileLineNumber();
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + ex.Message + "---line no=" + line);
			}

			int numMatching1 = 0;
			// The second report, after the catch, passes the method name. It runs whether or not
			// the try succeeded.
			NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, methodName, -1, startTime, 0, null, null, startTime, null, ref numMatching1, 0, 0);
		}

        //For Rabbit MQ Callout works with client version 5 and higher
        public static void handleEntryCase_RABBITMQ_CALLOUT(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
        {

            if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
            {
                // BasicConsume takes the broker name from getDBBackendNameGlobal, and here its
                // string result is kept.
                string connArgs = NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_RABBITMQ_POSITION);
                if (connArgs != null)
                {
                    // The native header builder is called with the broker name only when a name
                    // was returned.
                    NativeMethods.getCallOutInfoHeader(tlsData, connArgs);
                }
				
				threadLocalData.Value.responseObject = args0;
                // The channel is recorded as this thread's last object under HighIQRequest.
                threadLocalData.Value.responseType = (int)responseType.HighIQRequest;

                int numMatching2 = 0;
				// The broker name goes in the backend position, with START_REQUEST_RECORDING.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "",
									-1, startTime, 0, null, null, startTime, connArgs,
									ref numMatching2, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, 0);


            }

            else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
            {
                // BasicPublish gets its broker name the same way as BasicConsume.
                string connArgs = NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_RABBITMQ_POSITION);

				if (connArgs != null)
				{
					NativeMethods.getCallOutInfoHeader(tlsData, connArgs);
				}
				
				threadLocalData.Value.responseObject = args0;
                threadLocalData.Value.responseType = (int)responseType.HighIQRequest;

                int numMatching1 = 0;
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "",
                                    -1, startTime, 0, null, null, startTime, connArgs,
                                    ref numMatching1, (int)ProfilerConstants.RECORDING_STATUS.START_REQUEST_RECORDING, 0);
            }

        }

        /// <summary>
        /// 32-bit RabbitMQ entry. On .NET Core the broker is parsed from the channel's string form,
        /// not looked up.
        /// </summary>
        public static void handleEntryCase_RABBITMQ_CALLOUT32(string methodName, object args0, ref IntPtr tlsData, UInt32 finfoPtr, long startTime, bool isNetCore)
        {
            if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
            {
                string connArgs;
                if (isNetCore)
                {
                    // On .NET Core the broker text comes from the channel's ToString output.
                    connArgs = NativeHelperBase.getConnectionStringForMQ(args0.ToString());
                }
                else
                {
                    // On .NET Framework the name comes from getDBBackendNameGlobal with the
                    // RabbitMQ position.
                    connArgs = NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_RABBITMQ_POSITION);
                }

                if (connArgs != null)
                {
                    NativeMethods.getCallOutInfoHeader(tlsData, connArgs);
                }

                int numMatching = 0;
                // The 32-bit report has no backend and 0 in the thirteenth position.
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime, null, ref numMatching, 0, 0);
            }
            else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
            {
                string connArgs;
                if (isNetCore)
                {
                    connArgs = NativeHelperBase.getConnectionStringForMQ(args0.ToString());
                }
                else
                {
                    connArgs = NativeHelperBase.getDBBackendNameGlobal(ref args0, (int)BACKEND_TYPE.ND_BE_RABBITMQ_POSITION);
                }

                if (connArgs != null)
                {
                    NativeMethods.getCallOutInfoHeader(tlsData, connArgs);
                }

                int numMatching = 0;
                NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", -1, startTime, 0, null, null, startTime, null, ref numMatching, 0, 0);
            }
        }

		/// <summary>
		/// 32-bit Redis entry. Connect only clears the backend name and makes no report.
		/// </summary>
		public static void handleEntryCase_Redis32(string methodName, object args1, ref IntPtr tlsData, UInt64 finfoPtr, long startTime)
		{
			if (methodName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
			{
				// Connect clears the name. The 32-bit exit sets it again only on .NET Core.
				NativeHelperBase.ND_BE_NAME = "";
			}
			else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
			{
				Type type1 = args1.GetType();
				// This cast runs before the type test, so a key that is not a string throws before
				// that test.
				string query = (string)args1;
				if (type1 == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:RedisCache object is passed null ");
					return;
				}

				if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString"))
				{
					query = "GET";
				}
				else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString"))
				{
					query = "SET";
				}
				else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				{
					query = "GET_ASYNC";
				}

				int numMatching = 0;
				// The verb report is the same as in the 64-bit form, with 1 in the thirteenth
				// position.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, query, -1, startTime, 0, null, null, startTime, null, ref numMatching, 1, 0);
			}
		}

		/// <summary>
		/// 32-bit transaction end. Response headers are captured only when the native capture flag
		/// is 1, and dots are not escaped.
		/// </summary>
		public static void handleEntryCase_TX_EXIT32(string methodName, object args0, object args2, ref IntPtr tlsData, UInt32 finfoPtr, long startTime, bool isNetCore)
		{
			// status starts at -1, and a missing Response leaves it there.
			int status = -1;
			string httpMethod;
			if (isNetCore)
			{
				httpMethod = "Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext";
			}
			else
			{
				httpMethod = "System.Web.HttpRuntime.FinishPipelineRequest";
			}

			if (methodName.EndsWith(httpMethod))
			{
				string responseHeaderValues = "";
				HttpContext context = (HttpContext)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "FinishPipeline: context null for method:" + methodName);
					return;
				}
				if (context.Response != null)
					status = context.Response.StatusCode;

				// Headers are read only when the native response-capture flag is 1. Otherwise the
				// text stays empty and nothing is captured.
				if (1 == NativeMethods.getHttpRespCaptureFlag())
				{
					// For example, 5000 header characters give 2952 > 0, so the first 2048 are
					// kept. This read is outside any try.
					responseHeaderValues = context.Response.Headers.ToString().Length - 2048 <= 0 ? context.Response.Headers.ToString() : context.Response.Headers.ToString().Substring(0, 2048);
				}

				try
				{
					if (!String.IsNullOrEmpty(responseHeaderValues) && status != -1)
						NativeMethods.CaptureHttpReqRespHeaders(tlsData, responseHeaderValues, "resp", status);

					// The per-thread capture flag is reset even when no headers were captured.
					Thread.SetData(HelperThreadLocal.httpReqRespFlagSlot, 0);
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();

					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in httpReqRespFlagSlot: " + ex.Message + "---line no=" + line);
				}

				int numMatching = 0;
				// The end-of-pipeline report carries the real status. The transaction end follows
				// only if the marker is present.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", status, startTime, 0, null, null, startTime, null,
								ref numMatching, 0, 0);

				if (context != null && context.Items != null && context.Items.Contains("ND_ORIG_REQUEST"))
				{
					context.Items.Remove("ND_ORIG_REQUEST");
					NativeHelperBase.NativeCallTransactionEnd(ref tlsData, finfoPtr, status, startTime);
				}
			}
			else if (methodName.EndsWith("System.Web.HttpRuntime.FinishRequest"))
			{
				HttpContext context = (HttpContext)args2;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "FinishRequest: context null for method: " + methodName);
					return;
				}
				if (context.Response == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_TRACE_MODE, "context.Response = null in method: " + methodName);
				}
				else
				{
					status = context.Response.StatusCode;
				}

				try
				{
					if (HelperThreadLocal.httpReqRespFlagSlot != null && (int)Thread.GetData(Thread.GetNamedDataSlot("httpReqRespFlag")) == 1)
					{
						Thread.SetData(HelperThreadLocal.httpReqRespFlagSlot, 0);
					}
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception in httpReqRespFlagSlot: " + ex.Message + "-----line no" + line);

					string stackTraceInfo = Environment.StackTrace;
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "MgdEnteredFunction64-StackTrace:\n" + stackTraceInfo);
				}

				int numMatching = 0;
				// The FinishRequest report passes 0 in the start-time position, as the 64-bit form
				// does.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, "", status, 0, 0, null, null, startTime, null,
					ref numMatching, 0, 0);

				// On .NET Core the transaction is ended here without checking the marker. If the
				// marker is also present, the end is reported a second time.
				if (isNetCore)
				{
					NativeHelperBase.NativeCallTransactionEnd(ref tlsData, finfoPtr, status, startTime);
				}

				if (CallContext.LogicalGetData("ND_ORIG_REQUEST") != null)
				{
					CallContext.LogicalSetData("ND_ORIG_REQUEST", 0);
					// The transaction is ended with the same status as the report.
					NativeHelperBase.NativeCallTransactionEnd(ref tlsData, finfoPtr, status, startTime);
				}
			}
		}

		/// <summary>
		/// 32-bit web request entry. It does not record the context for printExceptionMessage and
		/// does not throw on a 503 from getTlsData.
		/// </summary>
		public static void handleEntryCase_HTTP_ENTRY32(string methodName, object args0, object args1, object args2, ref IntPtr tlsData, UInt32 finfoPtr, long startTime, bool isNetCore)
		{
			string urlValue = "UnknownUrl";
			string headervalues = null;
			int status = 0;

			string httpMethod;
			if (isNetCore)
			{
				httpMethod = "Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync";
			}
			else
			{
				httpMethod = "System.Web.HttpRuntime.ProcessRequestNotificationPrivate";
			}

			if (methodName.EndsWith(httpMethod))
			{
				// Every matching request writes the incoming tlsData to the log at error level
				// before anything else.
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "For method: [" + methodName + "] tlsData: [" + tlsData.ToString("X") + "]");
				HttpContext context = (HttpContext)args2;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "HttpContext is passed null for ProcessRequestNotificationPrivate");
					return;
				}

				urlValue = context.Request.RawUrl.ToString();
				headervalues = context.Request.Headers.Get("QualatraNDFPInstance");
				// A 503 status from getTlsData is not acted on here. status only flows into the
				// report's count position.
				tlsData = HelperThreadLocal.getTlsData(context, headervalues, urlValue, args1, ref status);
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				if (!string.IsNullOrEmpty(context.Request.Headers.Get("QualatraNDFPInstance")))
				{
					context.Request.Headers.Remove("QualatraNDFPInstance");
				}

				if (!string.IsNullOrEmpty(context.Request.Headers.Get("CallOutDone")))
				{
					context.Request.Headers.Remove("CallOutDone");
				}

				// The URL entry report is followed by the depth increase that
				// handleExitCase_HTTP_ENTRY32 undoes.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, urlValue, -1, startTime, 0, null, null, startTime,
					null, ref status, 0, 0);

				HelperThreadLocal.incrementHelperDepth(methodName);
			}
			else if (methodName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
			{
				HttpWorkerRequest context = (HttpWorkerRequest)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "HttpContext is passed null for method: [" + methodName + "]");
					return;
				}

				urlValue = context.GetRawUrl().ToString();
				headervalues = context.GetUnknownRequestHeader("QualatraNDFPInstance");
				if (CallContext.LogicalGetData("QualatraNDFPInstance") != null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "(CallContext.LogicalGetData(QualatraNDFPInstance): " + CallContext.LogicalGetData("QualatraNDFPInstance") + "]");
				}

				// The classic path works as in the 64-bit form, including the fallback to the
				// logical call context.
				tlsData = HelperThreadLocal.GetTlsDataClassic(context, headervalues, urlValue, args0);
				if (tlsData == System.IntPtr.Zero && CallContext.LogicalGetData("TLSDATA") != null)
				{
					tlsData = (IntPtr)CallContext.LogicalGetData("TLSDATA");
					if (tlsData == IntPtr.Zero || tlsData == (IntPtr)0)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, " tlsData: [ pointer null ] for the request in method: CallContext: " + methodName + " CallContext.LogicalGetData(TLSDATA): "
							+ CallContext.LogicalGetData("TLSDATA") + " Thread Id: " + Thread.CurrentThread.ManagedThreadId);
						return;
					}
				}
				if (CallContext.LogicalGetData("QualatraNDFPInstance") != null)
				{
					CallContext.LogicalSetData("QualatraNDFPInstance", null);
				}

				if (CallContext.LogicalGetData("CallOutDone") != null)
				{
					CallContext.LogicalSetData("CallOutDone", null);
				}

				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 0, urlValue, -1, startTime, 0, null, null, startTime,
					null, ref status, 0, 0);

				// The depth is raised after the report, as in the integrated branch.
				HelperThreadLocal.incrementHelperDepth(methodName);
			}
			else if (methodName.EndsWith("Logger.logfile"))
			{
				if (tlsData == System.IntPtr.Zero)
				{
					return;
				}

				// With a transaction active, this only switches on the native data-transfer
				// setting.
				NativeMethods.SetenableNDNFDataTransferForPH();
			}
		}

		/// <summary>
		/// 32-bit async exit. It matches the entry reports of handleEntryCase_ASYNC_CALL32.
		/// </summary>
		public static void handleExitCase_ASYNC_CALL32(string methodName, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur)
		{
			if (methodName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") ||
				 methodName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
			{

				int numMatching = 0;
				// Each 32-bit async exit passes 0 in the thirteenth position, matching the 32-bit
				// entries.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null,
				ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
			{
				// The ExecuteWorkItem exit only lowers the depth.
				HelperThreadLocal.reduceHelperDepth();
			}
			else if (methodName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest"))
			{
				// The depth is lowered before the OnBeginRequest entry report is closed.
				HelperThreadLocal.reduceHelperDepth();

				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime,
				null, ref numMatching, 0, 0);


			}
			else if (methodName.EndsWith("NLog.Logger.Error"))
			{
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
			{
				int numMatching = 0; NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
			}

		}

		/// <summary>
		/// 32-bit outgoing HTTP exit. It uses the same CallOutDone rule, so only the first exit per
		/// request passes callTypeFlag 1.
		/// </summary>
		public static void handleExitCase_HTTP_CALLOUT32(string methodName, object args0, object args1, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur)
		{
			// The flag is declared before the type test. It becomes 1 only for the first exit that
			// finds no CallOutDone header.
			int callTypeFlag = 0;

			Type type1 = args0.GetType();
			if (type1 == null)
			{
				NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Type of args0 returned as null so breaking.");
				return;
			}
			bool isHttpClient = false;
			if (type1.FullName.EndsWith("System.Net.Http.HttpClient") || type1.FullName.EndsWith("System.Net.Http.HttpClientHandler"))
			{
				isHttpClient = true;
			}

			if (isHttpClient)
			{
				if (methodName.EndsWith("System.Net.Http.HttpClient.SendAsync") || methodName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync"))
				{
					HttpRequestMessage context = (HttpRequestMessage)args1;
					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:HttpClient instance is passed null");
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendNameForHttpClient(context, configBackendName);

					if (!context.Headers.Contains("CallOutDone"))
					{
						callTypeFlag = 1;
						context.Headers.Add("CallOutDone", "1");
					}

					int numMatching = 0;
					// No backend is sent in the 32-bit report. The URL text and the flag are sent
					// as in the 64-bit form.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, backend, 200, dur, callTypeFlag, context.RequestUri.OriginalString, null, starttime, null,
						ref numMatching, 0, 0);
				}
			}
			else
			{
				if (methodName.EndsWith("System.Net.HttpWebRequest.GetResponse") || methodName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
				{
					HttpWebRequest context = (HttpWebRequest)args0;
					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Leave:HttpWebRequest instance is passed null for System.Net.HttpWebRequest.GetResponse");
						return;
					}

					int configBackendName = NativeHelperBase.get_configBackendName();
					string backend = NativeHelperBase.getBackendName(context, configBackendName);


					// An absent header gives null from Get, so the first exit for the request adds
					// it and sets the flag.
					if (string.IsNullOrEmpty(context.Headers.Get("CallOutDone")))
					{
						callTypeFlag = 1;
						context.Headers.Add("CallOutDone", "1");
					}

					int numMatching = 0;
					// The URL text goes in the eighth position. A request whose RequestUri is null
					// throws here.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, backend, 200, dur, callTypeFlag, context.RequestUri.OriginalString, null, starttime, null,
					ref numMatching, 0, 0);
				}
			}
		}

		/// <summary>
		/// 32-bit Oracle exit. For the managed driver, the backend name is set from the connection
		/// string on every runtime.
		/// </summary>
		public static void handleExitCase_ORACLE32(string methodName, object args0, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur, bool isNetCore)
		{
			if (methodName.EndsWith("System.Data.OracleClient.OracleConnection.Open"))
			{
				if (isNetCore)
				{
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						Type type1 = args0.GetType();
						if (type1 == null)
						{
							NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:OracleConnection instance is passed null for [" + methodName + "]");
							return;
						}

						string stdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						stdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						NativeHelperBase.getBackendNameForOracle(stdout);
					}
					else
					{
						NativeHelperBase.ND_BE_NAME = "";
					}
				}
			}
			else if (methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || methodName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
			{
				int numMatching = 0;
				// OracleClient command exits send ND_BE_NAME as the name and nothing else.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
			}
			else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
			{
				// Unlike the OracleClient Open, the managed driver's Open reads the connection
				// string on either runtime.
				if (NativeMethods.enableDBBackendName_Bidge() == 1)
				{
					Type type1 = args0.GetType();
					if (type1 == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:OracleConnection instance is passed null for [" + methodName + "]");
						return;
					}

					string stdout;
					var cmdText1 = type1.GetProperty("ConnectionString");
					stdout = (string)cmdText1.GetValue(args0, null);

					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
					NativeHelperBase.getBackendNameForOracle(stdout);
				}
				else
				{
					NativeHelperBase.ND_BE_NAME = "";
				}
			}
			else if (methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || methodName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
			{
				int numMatching = 0;
				// Managed driver command exits send the same report.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
			}

		}

		/// <summary>
		/// 32-bit Mongo exit. Each of the six write methods is reported under ND_BE_NAME, with no
		/// backend.
		/// </summary>
		public static void handleExitCase_Mongo32(string methodName, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur)
		{
			if (methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") ||
				methodName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync")
				)
			{
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime,
					null, ref numMatching, 0, 0);
			}
		}

		/// <summary>
		/// 32-bit Redis exit. The backend name is set after Connect on .NET Core only.
		/// </summary>
		public static void handleExitCase_Redis32(string methodName, object args0, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur, bool isNetCore)
		{
			if (methodName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
			{
				// On .NET Framework a Connect exit leaves ND_BE_NAME as the 32-bit entry left it,
				// which is empty.
				if (isNetCore)
				{
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						if (args0.GetType() == null)
						{
							NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:RedisCache  instance is passed null ");
							return;
						}
						string str = args0.ToString();
						// For example, "cache1:6379,cache2:6379" splits on ':' and keeps "cache1".
						NativeHelperBase.ND_BE_NAME = str.Split(':')[0];
					}
					else
						NativeHelperBase.ND_BE_NAME = "";
				}
			}

			else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
			{
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime, null,
				ref numMatching, 0, 0);
			}
		}

		/// <summary>
		/// 32-bit PostgreSQL exit. It uses the same hash pairing as handleExitCase_PG and also
		/// takes a UInt64 finfoPtr.
		/// </summary>
		public static void handleExitCase_PG32(string methodName, object args0, ref IntPtr tlsData, UInt64 finfoPtr, long starttime, long dur)
		{
			if (methodName.EndsWith("Npgsql.NpgsqlCommand.ExecuteReader"))
			{
				var commandId = (object)args0.GetHashCode();
				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, -1, dur, 0, null, null, starttime,
					NativeHelperBase.ND_BE_NAME, ref numMatching, 1, (int)commandId);
			}
		}

        /// <summary>
        /// 32-bit RabbitMQ exit. It reports with call type 1 against the broker name.
        /// </summary>
        public static void handleExitCase_RABBITMQ_CALLOUT32(string methodName, object args0, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur, bool isNetCore)
        {
			// One numMatching is shared by both branches, since only one of them runs.
			int numMatching = 0;
			if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
			{
                string connArgs;
                if (isNetCore)
				{
					connArgs = NativeHelperBase.getConnectionStringForMQ(args0.ToString());
					 
				}
				else
				{
					// On .NET Framework the shared ND_BE_NAME stands for the broker.
					connArgs = NativeHelperBase.ND_BE_NAME;
				}

				// The report has 1 in the seventh position and no backend.
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, connArgs,-1, dur, 1, null, null, starttime, null, ref numMatching, 0, 0);
			}

			else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
			{
                string connArgs;
                if (isNetCore)
				{
					connArgs = NativeHelperBase.getConnectionStringForMQ(args0.ToString());

				}
				else
				{
					connArgs = NativeHelperBase.ND_BE_NAME;
				}

				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, connArgs,-1, dur, 1, null, null, starttime, null, ref numMatching, 0, 0);
			}

		}

		/// <summary>
		/// 32-bit SQL callout exit. On .NET Core the command hash is taken from args1, while the
		/// .NET Framework branch takes it from args0. Entry and exit must hash the same object to
		/// be paired.
		/// </summary>
		public static void handleExitCase_SQL_CALLOUT32(string methodName, object args0, object args1, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur, bool isNetCore)
		{
			// One numMatching serves every branch, and each call makes at most one report.
			int numMatching = 0;
			
			if (isNetCore)
			{
				if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync") || methodName.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync"))
				{
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						Type type1 = args0.GetType();
						if (type1 == null)
						{
							NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Enter:SqlConnection instance is passed null for [" + methodName + "]");
							return;
						}

						string stdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						stdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						NativeHelperBase.getBackendNameForSql(stdout);
					}
					else
					{
						NativeHelperBase.ND_BE_NAME = "";
					}
				}

				else if (methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.QueueDeclare") || methodName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicGet"))
				{
					if (args0.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "Exit :BasicGet instance is passed null ");
						return;
					}

					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", 200, dur, 0, null, null, starttime, null, ref numMatching, 0, 0);
				}
				else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync"))
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Enter:SqlConnection instance is passed  for [" + methodName + "]");
					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get enableDBBackendName_Bidge = 1 : ");
						Type type1 = args0.GetType();
						if (type1 == null)
						{
							NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get Enter:SqlConnection instance is passed null for [" + methodName + "]");
							return;
						}

						string fdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						fdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						string backend = NativeHelperBase.getBackendNameForSql(fdout);
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get: MgdExited64 BackendName after tokenize " + backend);
					}
					else
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, " OpenAsync Get ND_BE_NAME  ");
						NativeHelperBase.ND_BE_NAME = "";
					}
				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlConnection.OpenAsync"))
				{

					if (NativeMethods.enableDBBackendName_Bidge() == 1)
					{
						Type type1 = args0.GetType();


						if (type1 == null)
						{
							return;
						}

						string fdout;
						var cmdText1 = type1.GetProperty("ConnectionString");
						fdout = (string)cmdText1.GetValue(args0, null);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "ConnectionString read for: " + methodName);
						string backend = NativeHelperBase.getBackendNameForSql(fdout);

						NativeHelperBase.Log(NDLogLevel.NDLOG_DEBUG_MODE, "OpenAsync Get: MgdExited64 BackendName after tokenize " + backend);
					}
					else
					{
						NativeHelperBase.ND_BE_NAME = "";
					}
				}
				else if (methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
				{
					int dbcallType = 0;
					// The hash is taken from args0, the same object handleEntryCase_SQL_CALLOUT32
					// hashes for commands, so the two reports carry the same value.
					var commandId = (object)args0.GetHashCode();
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, dbcallType, null, null, starttime, null,
					ref numMatching, 0, (int)commandId);
				}
				else if (methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				{
					if (args1.GetType() == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Enter:RedisCache object is passed null ");
						return;
					}

					int dbcallType = 0;
					string args2 = (string)args1;
					string method = (string)args0.GetType().GetMethod("GetString")?.Invoke(args0, null);
					// Cache exits send hash 0, while the 32-bit cache entry sends the hash of
					// args1.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, dbcallType, null, null, starttime, null,
					ref numMatching, 0, 0);

				}
			}

			else
			{
				if (methodName.EndsWith("System.Data.SqlClient.SqlCommand.RunExecuteReader") || methodName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery") || methodName.EndsWith("System.Data.OleDb.OleDbCommand.ExecuteReader"))
				{
					int dbcallType = 0;
					var commandId = args0.GetHashCode();
					// .NET Framework command exits send status 200 and the args0 hash, with no
					// backend.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, dbcallType, null, null, starttime, null,
					ref numMatching, 0, (int)commandId);
				}
				else if (methodName.EndsWith("System.Data.SqlClient.SqlDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DbDataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Fill") || methodName.EndsWith("System.Data.Common.DataAdapter.Update"))
				{
					int dbcallType = 0;
					// Adapter exits send hash 0, matching their entry.
					NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, NativeHelperBase.ND_BE_NAME, 200, dur, dbcallType, null, null, starttime, null,
						ref numMatching, 0, 0);

				}
			}
		}


		/// <summary>
		/// 32-bit web request exit. It matches handleExitCase_HTTP_ENTRY, but an unmapped phase is
		/// sent as "" rather than null.
		/// </summary>
		public static void handleExitCase_HTTP_ENTRY32(string methodName, object args0, object args1, object args2, ref IntPtr tlsData, UInt32 finfoPtr, long starttime, long dur, bool isNetCore)
		{
			string httpMethod;
			if (isNetCore)
			{
				httpMethod = "Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync";
			}
			else
			{
				httpMethod = "System.Web.HttpRuntime.ProcessRequestNotificationPrivate";
			}

			if (methodName.EndsWith(httpMethod))
			{
				try
				{
					int status = 0;
					HttpContext context = (HttpContext)args2;
					if (context == null)
					{
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Leave:HttpContext is passed null for method: [" + methodName + "]");
						return;
					}
					status = context.Response.StatusCode;
					// A phase with no map entry leaves this empty string, which the report sends
					// instead of null.
					string reqPhaseName = "";
					string lstMethod = "";

					try
					{
						if (context.CurrentNotification.ToString("X") != null && RequestNotificationPhaseMap.ContainsKey(context.CurrentNotification.ToString("X")))
						{
							reqPhaseName = RequestNotificationPhaseMap[context.CurrentNotification.ToString("X")];
						}
					}
					catch (Exception ex)
					{

						// The notification text is kept only for the log message.
						lstMethod = context.CurrentNotification.ToString("X");
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: context.CurrentNotification is [" + lstMethod + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);

					}

					try
					{
						int numMatching = 0;
						NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", status, dur, 0, reqPhaseName, null, starttime,
						null, ref numMatching, 0, 0);
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						lstMethod = context.CurrentNotification.ToString("X");
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: context.CurrentNotification is [" + lstMethod + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);
					}

					try
					{
						// The depth and free step work as in the 64-bit form, each inside its own
						// try.
						HelperThreadLocal.reduceHelperDepth();
						var helperDepth = (int)(IntPtr)HelperThreadLocal.getHelperDepth();
						int endfpflag = NativeMethods.getEndfpFlag(tlsData);
						if (helperDepth <= 0 && endfpflag == 1)
						{
							NativeMethods.freeTLSData(tlsData);
						}
					}
					catch (Exception ex)
					{
						StackTrace st = new StackTrace(ex, true);
						StackFrame frame = st.GetFrame(Convert.ToInt32(0));
						int line = frame.GetFileLineNumber();
						lstMethod = context.CurrentNotification.ToString("X");
						NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: tlsData: [" + tlsData.ToString("X") + "] context.CurrentNotification is [" + lstMethod + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);
					}
				}
				catch (Exception ex)
				{
					StackTrace st = new StackTrace(ex, true);
					StackFrame frame = st.GetFrame(Convert.ToInt32(0));
					int line = frame.GetFileLineNumber();
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: tlsData: [" + tlsData.ToString("X") + "] For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + ex.Message + "---line no=" + line + "-" + line);
				}
			}
			else if (methodName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
			{
				int status = 0;

				HttpWorkerRequest context = (HttpWorkerRequest)args0;
				if (context == null)
				{
					NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Leave:HttpContext is passed null for method: [" + methodName + "]");
					return;
				}

				if (CallContext.LogicalGetData("StatusCode") == null)
				{
					status = 209;
				}
				else
				{
					// The value stored under StatusCode must be a boxed int. Any other type makes
					// this cast throw.
					status = (int)CallContext.LogicalGetData("StatusCode");
				}

				int numMatching = 0;
				NativeHelperBase.NativeCallForMethods(ref tlsData, finfoPtr, 1, "", status, dur, 0, null, null, starttime,
				null, ref numMatching, 0, 0);

				HelperThreadLocal.reduceHelperDepth();
				int helperDepth = ((IntPtr)HelperThreadLocal.getHelperDepth()).ToInt32();
				int endfpflag = NativeMethods.getEndfpFlag(tlsData);
				if (helperDepth <= 0 && endfpflag == 1)
				{
					// TLS data is freed only at depth 0 or below, with the native end flag set to
					// 1.
					NativeMethods.freeTLSData(tlsData);
				}
			}
		}

		/// <summary>
		/// Logs the exception. When its message contains "503", it also tries to set status 503 on
		/// the last object this thread recorded, chosen by the recorded kind code.
		/// </summary>
		public static void printExceptionMessage(ref Exception e, string methodName)
		{
			// The exception is always logged with its message and full stack trace. The 503
			// handling after it runs only when the message matches.
			NativeHelperBase.Log(NDLogLevel.NDLOG_ERROR_MODE, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + e.Message + "--StackTrace = " + e.StackTrace);
			// This is a plain substring test. "HTTP 503" matches, and so does any message that
			// holds those digits elsewhere, such as "id 15030".
			if (e.Message.Contains("503"))
			{
				// The kind is whatever the last handler on this thread recorded. It picks which
				// cast or reflection path is used.
				int respType = threadLocalData.Value.responseType;
				switch (respType)
				{
					case (int)DBInt.IQ_TLS_MODES:
						((HttpContext)threadLocalData.Value.responseObject).Response.StatusCode = 503;
						break;
					case (int)DBInt.IQ_HTTP_WORKER_REQUEST:
						((HttpWorkerRequest)threadLocalData.Value.responseObject).SendStatus(503,"service unavailable");
						break;
					case (int)DBInt.IQ_HTTP_WEB_REQUEST:
						// Set by reflection only when the object exposes an int StatusCode
						// property. Otherwise nothing changes.
						PropertyInfo propertWebReqResponse = threadLocalData.Value.responseObject.GetType().GetProperty("StatusCode");

						// The property must exist and be an int. A StatusCode of any other type is
						// left untouched.
						if (propertWebReqResponse != null && propertWebReqResponse.PropertyType == typeof(int))
						{
							propertWebReqResponse.SetValue(threadLocalData.Value.responseObject, 503);
						}
						break;
					case (int)DBInt.IQ_HTTP_WEB_RESPONSE:
						HttpWebResponse webresponse1 = (HttpWebResponse)(threadLocalData.Value.responseObject);
						// The status is written through the private field m_statuscode, because
						// HttpWebResponse exposes no setter for it.
						FieldInfo fieldPropertEndResp = webresponse1.GetType().GetField("m_statuscode", BindingFlags.Instance |
																			   BindingFlags.NonPublic);
						// The field is looked up on the runtime type, and SetValue writes the
						// boxed 503 into it.
						fieldPropertEndResp.SetValue(webresponse1, 503);
						break;
					case (int)DBInt.IQ_MSG_SENT_EVENT_ARGS:
						PropertyInfo propertyMsgArgs = threadLocalData.Value.responseObject.GetType().GetProperty("StatusCode");

						if (propertyMsgArgs != null && propertyMsgArgs.PropertyType == typeof(int))
						{
							propertyMsgArgs.SetValue(threadLocalData.Value.responseObject, 503);
						}
						break;
					case (int)DBInt.IQ_HTTP_REQUEST_MSG:
					PropertyInfo propertyMsg = threadLocalData.Value.responseObject.GetType().GetProperty("StatusCode");
					if (propertyMsg != null && propertyMsg.PropertyType == typeof(int))
					{
						propertyMsg.SetValue(threadLocalData.Value.responseObject, 503);
					}
					break;
				case (int)DBInt.IQ_HTTP_RESPONSE_MSG:
						((HttpResponseMessage)threadLocalData.Value.responseObject).StatusCode = System.Net.HttpStatusCode.ServiceUnavailable;
						break;
					case (int)responseType.SqlPreparedStatement:

						PropertyInfo property2 = threadLocalData.Value.responseObject.GetType().GetProperty("StatusCode");

						// The same reflection rule as the other StatusCode cases applies: only an
						// int property is set.
						if (property2 != null && property2.PropertyType == typeof(int))
						{
							property2.SetValue(threadLocalData.Value.responseObject, 503);
						}
						break;
					default:
						// Any other recorded kind leaves the object unchanged. The exception has
						// still been logged.
						break;
				}
			}
		}
	}
}
