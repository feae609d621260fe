/*
 * Turns an intercepted Cosmos DB call into a callout record: the resource path in args1 gives the
 * container and database, args3 gives the operation, and the endpoint host and port are read from
 * the client held in a private field of args0. The query becomes "container_OPERATION" and the
 * backend name a pipe-separated string. The base class's beginCallout and endCallout call the two
 * Imp methods and send what they fill in. Instances come only from Instance, one per async flow.
 */
using System;
using System.Reflection;
using System.Threading;
using ILRewriteProfilerHelper.Native;

namespace ILRewriteProfilerHelper.Callouts.Implementations
{
    public class QualatraCalloutCosmos : QualatraCallouts
    {
        /// <summary>
        /// AsyncLocal keeps a separate reference per execution context; flows forked after the
        /// instance is created copy the reference and so share that same object.
        /// </summary>
        private static readonly AsyncLocal<QualatraCalloutCosmos> _asyncInstance = new AsyncLocal<QualatraCalloutCosmos>();

        private QualatraCalloutCosmos() { }

        public static QualatraCalloutCosmos Instance
        {
            get
            {
                // Created on the first read in the current flow; if that read happens inside an
                // awaited child async method, the caller does not see the assignment and builds
                // its own instance on its next read.
                if (_asyncInstance.Value == null)
                    _asyncInstance.Value = new QualatraCalloutCosmos();
                return _asyncInstance.Value;
            }
        }

        /// <summary>
        /// Returns false, so the base class sends nothing, when the operation or the container is
        /// missing. Example: args1 "dbs/orders/colls/items", args3 "Read" and an endpoint with host
        /// h and port 443 give query "items_READ" and backend
        /// "NA|h|443|NA|orders|CosmosDB|NA|NA|NA|NA|NA". Without a host, port or database name the
        /// caller's backendName is left as it was.
        /// </summary>
        public override bool beginCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName, ref string backendName, ref string query)
        {
            try
            {
                // Get operation type from args3
                string operationType = args3?.ToString();

                // Get resource path from args1
                string resourcePath = args1?.ToString();

                // Extract container name from resource path
                string containerName = ExtractContainerName(resourcePath);

                // Combine container name + operation for query
                if (!string.IsNullOrEmpty(operationType) && !string.IsNullOrEmpty(containerName))
                {
                    query = containerName + "_" + operationType?.ToUpper();
                    // Kept on the instance as well as in the ref value, so later sends from the
                    // base class report it.
                    this.query = query;
                }
                else
                {
                    return false;
                }

                // Extract database name from resource path
                string databaseName = ExtractDatabaseName(resourcePath);

                // Extract Cosmos endpoint details from args0 (CosmosClientContext) via reflection
                object cosmosClient = GetFieldValue(args0, "client");
                // A missing or null client field, or a missing Endpoint property, gives null here
                // and leaves the caller's backendName untouched.
                Uri endpointUri = GetPropertyValue(cosmosClient, "Endpoint") as Uri;
                string serverIP = endpointUri?.Host;
                // Uri.Port gives the scheme default, such as 443 for https, when the endpoint
                // names no port.
                int? serverPort = endpointUri?.Port;

                if (!string.IsNullOrEmpty(serverIP) && serverPort.HasValue && !string.IsNullOrEmpty(databaseName))
                {
                    backendName = $"NA|{serverIP}|{serverPort}|NA|{databaseName}|CosmosDB|NA|NA|NA|NA|NA";
                }

                // A null args0 throws here; the catch logs it and returns false, so the base class
                // sends nothing.
                this.hashCode = args0.GetHashCode();
                ProfilerHelper.Log(1, "[Cosmos] Query: " + query + ", Backend Name: " + backendName);
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(0, "[Cosmos] Error in beginCalloutImp: " + ex.Message);
                return false;
            }

            return true;
        }

        public override bool endCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName)
        {
            try
            {
                // Only refreshes hashCode. A null args0 makes this return false, and the base
                // class then skips the exit event.
                this.hashCode = args0.GetHashCode();

            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(0, "[Cosmos] Error in endCalloutImp: " + ex.Message);
                return false;
            }

            return true;
        }

        private string ExtractDatabaseName(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath))
                return null;

            // Cosmos path: dbs/{dbName}/colls/{container}
            string[] parts = resourcePath.Split('/');
            // Only a path whose first segment is "dbs" counts: "dbs/orders/colls/items" gives
            // "orders", while "/dbs/orders" splits to an empty first segment and gives null.
            if (parts.Length >= 2 && parts[0] == "dbs")
                return parts[1];

            return null;
        }

        private string ExtractContainerName(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath))
                return null;

            // Cosmos path: dbs/{dbName}/colls/{container}
            string[] parts = resourcePath.Split('/');
            // Takes the segment after the first "colls": "dbs/orders/colls/items/docs/1" gives
            // "items", and "dbs/orders/colls" with nothing after it gives null.
            int collsIndex = Array.IndexOf(parts, "colls");
            if (collsIndex >= 0 && collsIndex + 1 < parts.Length)
                return parts[collsIndex + 1];

            return null;
        }

        // Inspection helpers: read a (possibly private) field/property's runtime
        // value via reflection.
        private object GetFieldValue(object source, string fieldName)
        {
            if (source == null) return null;
            // GetField on the runtime type does not return private fields declared only on a base
            // type, so such a field also yields null.
            FieldInfo field = source.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(source);
        }

        private object GetPropertyValue(object source, string propertyName)
        {
            if (source == null) return null;
            PropertyInfo prop = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return prop?.GetValue(source);
        }
    }
}
