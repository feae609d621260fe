/*
 * Turns intercepted MongoDB driver operations into a query label and backend descriptor by reading
 * non-public driver fields through reflection. beginCalloutImp reads the operation object in args0
 * and a routing object in args1, derives "collection_OPERATION" from the first element of the
 * command document, and builds a pipe-separated backend name when host, port and database are all
 * known. endCalloutImp repeats the handshake check, so those commands are skipped at both ends,
 * and both methods store args0's hash code in hashCode. Instances are held per async flow.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Net;

namespace ILRewriteProfilerHelper.Callouts.Implementations
{
    public class QualatraCalloutMongo : QualatraCallouts
    {
        /// <summary>
        /// Each async flow gets its own instance; one created inside a child flow is not seen by
        /// its caller.
        /// </summary>
        private static readonly AsyncLocal<QualatraCalloutMongo> _asyncInstance = new AsyncLocal<QualatraCalloutMongo>();

        public static QualatraCalloutMongo Instance
        {
            get
            {
                if (_asyncInstance.Value == null)
                    _asyncInstance.Value = new QualatraCalloutMongo();

                return _asyncInstance.Value;
            }
        }

        private QualatraCalloutMongo() { }

        /// <summary>
        /// Returns false for handshake commands or on any exception; true means query and the
        /// instance's query and hashCode fields were set.
        /// </summary>
        public override bool beginCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName, ref string backendName, ref string query)
        {
            try
            {
                // 1. Extract Operation and Collection name
                var (operation, collection) = ExtractOperationAndCollection(args0);

                // Skip internal mongo driver operations / handshake
                if (operation == "isMaster" || operation == "hello")
                {
                    ProfilerHelper.Log(1, "[Mongo] Skipping internal operation: " + operation);
                    return false;
                }

                // Example: a command {insert: "orders", ...} gives "orders_INSERT"; a missing
                // operation gives "orders_" and a missing collection "_INSERT".
                query = collection + "_" + operation?.ToUpper();

                // 2. Extract Database Name (if available)
                string? dbName = ExtractDatabaseName(args0);

                // 3. Extract Host and Port
                var (host, port) = ExtractServerInfo(args1);

                if (!string.IsNullOrEmpty(host) && port.HasValue && !string.IsNullOrEmpty(dbName))
                {
                    backendName = $"NA|{host}|{port}|NA|{dbName}|MongoDB|NA|NA|NA|NA|NA";
                }

                this.query = query;
                hashCode = args0.GetHashCode();
                
                ProfilerHelper.Log(1, $"[Mongo] Query: {query}, Backend Name: {backendName}");
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(0, "[Mongo] Unexpected error in beginCalloutImp: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only filters handshake commands and captures the hash code; label and backend are not
        /// recomputed.
        /// </summary>
        public override bool endCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName)
        {
            try
            {
                // 1. Extract Operation and Collection name
                var (operation, collection) = ExtractOperationAndCollection(args0);

                // Skip internal mongo driver operations / handshake
                if (operation == "isMaster" || operation == "hello")
                {
                    ProfilerHelper.Log(1, "[Mongo] Skipping internal operation: " + operation);
                    return false;
                }

                hashCode = args0.GetHashCode();
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(0, "[Mongo] Unexpected error in endCalloutImp: " + ex.Message);
                return false;
            }

            return true;
        }

        #region Reflection Helpers

        /// <summary>
        /// Reads DatabaseName from the _databaseNamespace field's value, as a property first and
        /// then as a field; null when _databaseNamespace is absent.
        /// </summary>
        private string? ExtractDatabaseName(object args0)
        {
            // MongoDB.Driver.Core.Operations.WriteCommandOperationBase has _databaseNamespace
            var dbNamespace = GetFieldValue(args0, "_databaseNamespace");
            if (dbNamespace != null)
            {
                return GetPropertyValue(dbNamespace, "DatabaseName") as string ?? GetFieldValue(dbNamespace, "DatabaseName")?.ToString();
            }
            return null;
        }

        /// <summary>
        /// The operation is the first element's Name and the collection is its Value as text;
        /// without _command or an int-indexed GetElement, both stay null.
        /// </summary>
        private (string? operation, string? collection) ExtractOperationAndCollection(object args0)
        {
            string? operation = null;
            string? collection = null;

            // args0 is BsonDocument (_command field in WriteCommandOperationBase)
            var command = GetFieldValue(args0, "_command");
            if (command != null)
            {
                // Usually the first element is the operation name (e.g. "insert", "find")
                // and its value is the collection name or index.
                // BsonDocument has an indexer. Let's try to get the first element.
                var getElementMethod = command.GetType().GetMethod("GetElement", new Type[] { typeof(int) });
                if (getElementMethod != null)
                {
                    var firstElement = getElementMethod.Invoke(command, new object[] { 0 });
                    if (firstElement != null)
                    {
                        operation = (GetPropertyValue(firstElement, "Name") as string) ?? GetFieldValue(firstElement, "Name")?.ToString();
                        var val = GetPropertyValue(firstElement, "Value") ?? GetFieldValue(firstElement, "Value");
                        collection = val?.ToString();
                    }
                }
            }

            return (operation, collection);
        }

        /// <summary>
        /// IPEndPoint yields its address text and DnsEndPoint its host name, each with the port;
        /// any other endpoint gives (null, null), which blocks the backend name.
        /// </summary>
        private (string? host, int? port) ExtractServerInfo(object args1)
        {
            // args1 is RoutingContext. We need to find where the server address is stored.
            // In Mongo.Driver 2.x, RoutingContext has 'EndPoint' or similar or 'ConnectionDescription'
            var endpoint = GetPropertyValue(args1, "EndPoint") ?? GetFieldValue(args1, "_endPoint");
            
            if (endpoint is IPEndPoint ipEp)
            {
                return (ipEp.Address.ToString(), ipEp.Port);
            }
            else if (endpoint is DnsEndPoint dnsEp)
            {
                return (dnsEp.Host, dnsEp.Port);
            }
            
            return (null, null);
        }

        /// <summary>
        /// Looks up an instance member, public or not, by exact name on the runtime type; a null
        /// source or missing member gives null.
        /// </summary>
        private object? GetPropertyValue(object? source, string propertyName)
        {
            if (source == null) return null;
            var prop = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return prop?.GetValue(source);
        }

        private object? GetFieldValue(object? source, string fieldName)
        {
            if (source == null) return null;
            var field = source.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(source);
        }

        #endregion
    }
}
