/*
 * Reports the exit of a profiled managed method to a native bridge, and sometimes schedules a
 * report for when a returned Task completes. The method name and the callout type are each fetched
 * from native code once per function id and then kept in static maps, so later exits for the same
 * id skip the native lookups. The callout type selects a switch case, and most cases then match
 * the method name by prefix. Each matched case sends an exit notification with the elapsed time,
 * the thread id and a status code, and stores the returned native string in the shared strspan
 * field. Some cases also lower the helper depth kept per thread, and native per-thread data is
 * freed when that depth reaches zero and the native end flag is set.
 */
using ProfilerHelper;
using System;
using System.Security;
using System.Reflection;
using System.Reflection.Emit;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using ILRewriteProfilerHelper.Callouts;
using ILRewriteProfilerHelper.Callouts.Implementations;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Data;
using System.Net.Sockets;
using System.Linq;
using ILRewriteProfilerHelper.Transport;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http;
namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Runs as the exit hook for each rewritten method. args0 to args4 are the method's
        /// captured arguments, returnValue is its result, and sequence_number links an HTTP call to
        /// its deferred completion report. It returns at once when the thread has no native data,
        /// and otherwise logs any exception raised in the dispatch rather than rethrowing it.
        /// </summary>
        [SecuritySafeCriticalAttribute]
        public static void MgdExitedFunction64(UInt32 methodId, Int64 functionInfo, Int64 starttime, object args0, object args1, object args2, object args3, object args4, String backendName, object returnValue, string query, Int64 sequence_number)
        {
            // A zero pointer means the thread has no native data for this exit, so nothing is
            // reported and no depth counter is changed.
            IntPtr tlsData = HelperThreadLocal.getTlsData();
            if (tlsData == IntPtr.Zero)
            {
                return;
            }

            string fullname = null;

            // functionInfo is reinterpreted as unsigned, so a negative value wraps; for example -1
            // becomes 0xFFFFFFFFFFFFFFFF. This id keys both caches and every native call below.
            UInt64 functionID = ((UInt64)functionInfo);

            IntPtr methodNamePtr = IntPtr.Zero;

            // Only the first exit for an id pays for the native name lookup. Later exits read the
            // cached string.
            if (methodNameMap.ContainsKey(functionID))
            {
                fullname = methodNameMap[functionID];
            }
            else
            {
                // The native pointer is converted as an ANSI string and then cached under the id.
                // Every prefix test in the switch depends on this full name.
                methodNamePtr = NativeMethodsWrapper.getName(functionID);
                fullname = Marshal.PtrToStringAnsi(methodNamePtr);
                methodNameMap[functionID] = fullname;
            }
            // Everything from here on runs inside one handler that logs the method name, the
            // thread id, the message and the line of the first stack frame.
            try
            {
                // Elapsed time is derived once from the entry timestamp, and every notification
                // sent from this exit uses that same value.
                long duration = PerfCounter.Duration(starttime);
                int calloutType = 0;
                // Same caching scheme as the name. A value of 0 means the method is not a callout
                // and falls through to the plain exit report in the else branch.
                if (calloutMap.ContainsKey(functionID))
                {
                    calloutType = calloutMap[functionID];
                }
                else
                {
                    calloutType = NativeMethodsWrapper.isCallOut(functionID);
                    calloutMap[functionID] = calloutType;
                }
                // Stays 0 unless a returned Task is handed to TaskCompletionHandler, in which case
                // the branch sets it to 1 and passes it to its bridge call.
                int isErrored = 0;

                if (calloutType != 0)
                {
                    switch (calloutType)
                    {
                        // Two request pipelines share this callout type. The name prefix picks the
                        // ASP.NET Core branch or the System.Web branch, and any other name sends
                        // nothing.
                        case (int)MethodArgIndex.NDF_API_ASPNET_PROCESSREQUEST: // HostingApplication::ProcessRequest
                            if (fullname.StartsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync("))
                            {
                                try
                                {
                                    int helperDepth = 0;
                                    int statusCode = 0;
                                    IntPtr currentNotification;

                                    // For AspCore the return codes are set on the Response rather than returned
                                    var httpContext = (Microsoft.AspNetCore.Http.HttpContext)args1.GetType().GetProperty("HttpContext").GetValue(args1, null);
                                    // The HttpContext is read by reflection from args1's
                                    // HttpContext property. A null context is logged, and break
                                    // leaves the switch without sending a notification or lowering
                                    // the depth.
                                    if (httpContext == null)
                                    {
                                        Log(1, "Leave:HttpContext is passed null for method: [" + fullname + "]", "/home/team/Develop/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3642, "MgdExitedFunction64");
                                        break;
                                    }
                                    // ASP.NET Core sets the status on the response instead of
                                    // returning it, so the response is read after the pipeline
                                    // method has run.
                                    statusCode = httpContext.Response.StatusCode;
                                    try
                                    {
                                        // Sends the request-exit notification with the real
                                        // response status, for example 404 for a missing route.
                                        currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId,0, null, null, starttime, 0, isErrored);

                                        strspan = Marshal.PtrToStringAnsi(currentNotification);
                                    }
                                    catch (Exception exception)
                                    { 
                                        // A failure while sending is logged only, so the depth
                                        // bookkeeping below still runs for this request.
                                        var ns = new StackTrace(exception, true);
                                        var alFunRtn = ns.GetFrame(0).GetFileLineNumber();
                                        var line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                                        Log(1, "Leave:currentNotification for method: [" + fullname + "]",
                                           "/home/team/Develop/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3660, "MgdExitedFunction64");
                                    }
                                    try
                                    {
                                        // The depth is lowered before it is read, so the outermost
                                        // request exit sees 0. For example, a nested depth of 2
                                        // drops to 1 and keeps the data, while a depth of 1 drops
                                        // to 0.
                                        HelperThreadLocal.reduceHelperDepth();
                                        helperDepth = (int)HelperThreadLocal.getHelperDepth();
                                        // Per-thread data is freed only when both conditions hold:
                                        // the depth has reached zero or below, and the native end
                                        // flag is exactly 1.
                                        int endfpFlag = NativeMethodsWrapper.getEndfpFlag(tlsData);
                                        if (helperDepth <= 0)
                                        {
                                            if (endfpFlag == 1)
                                                NativeMethodsWrapper.freeTLSData(tlsData);
                                        }
                                    }
                                    catch (Exception qualatraThread)
                                    {
                                        // Exceptions from the depth bookkeeping are absorbed here,
                                        // so they never reach the outer logging handler.
                                        var ns = new StackTrace(qualatraThread, true);
                                        var alFunRtn = ns.GetFrame(0).GetFileLineNumber();
                                        var line = new StackTrace(qualatraThread, true).GetFrame(0).GetFileLineNumber();
                                    }
                                }
                                catch (Exception qualatraException)
                                {
                                    // Catches anything else raised in the ASP.NET Core branch,
                                    // including reflection failures on args1, before the outer
                                    // handler sees it.
                                    var ns = new StackTrace(qualatraException, true);
                                    var alFunRtn = ns.GetFrame(0).GetFileLineNumber();
                                    var line = new StackTrace(qualatraException, true).GetFrame(0).GetFileLineNumber();
                                }
                            }
                            else if (fullname.StartsWith("System.Web.HttpRuntime.ProcessRequestNoDemand("))
                            {
                                // The System.Web branch reports a fixed status of 0 and has no
                                // inner handlers. An exception while sending goes to the outer
                                // catch and skips the depth bookkeeping.
                                int helperDepth = 0;
                                int statusCode = 0;
                                IntPtr currentNotification;
                                statusCode = 0;

                                currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored);

                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                                // Same order as the ASP.NET Core branch: lower the depth, read it,
                                // and free the data at zero when the end flag is 1.
                                HelperThreadLocal.reduceHelperDepth();
                                helperDepth = (int)HelperThreadLocal.getHelperDepth();
                                int endfpFlag = NativeMethodsWrapper.getEndfpFlag(tlsData);
                                if (helperDepth <= 0)
                                {
                                    if (endfpFlag == 1)
                                        NativeMethodsWrapper.freeTLSData(tlsData);
                                }
                            }
                            break;
                        // Several unrelated methods share this callout type. Each is told apart by
                        // name prefix, and a name with no matching prefix sends nothing.
                        case (int)callouts.ASYNC_CALL: // HttpWebRequest
                            if (fullname.StartsWith("System.Net.HttpWebRequest.GetRequestStream(") || fullname.StartsWith("System.Net.HttpWebRequest.BeginGetRequestStream("))
                            {
                                // Request-stream calls report a status of -1.
                                int statusCode = -1;
                                IntPtr currentNotification;
                                currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null,null,starttime,0,isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            else if (fullname.StartsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem("))
                            {
                                // A thread-pool work item exit only lowers the helper depth and
                                // sends no notification.
                                HelperThreadLocal.reduceHelperDepth();
                            }
                            else if (fullname.StartsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest("))
                            {
                                // Here the depth is lowered before the notification is sent, which
                                // is the reverse of the handler-style exit further down.
                                HelperThreadLocal.reduceHelperDepth();
                                int statusCode = -1;
                                IntPtr currentNotification;
                                currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            else if (fullname.StartsWith("NLog.Logger.Error("))
                            {
                                // Logger error calls are reported as plain timed exits with status
                                // -1.
                                int statusCode = -1;
                                IntPtr currentNotification;
                                currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            else if (fullname.StartsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException("))
                            {
                                // Exception-manager calls are handled the same way as the logger
                                // branch.
                                int statusCode = -1;
                                IntPtr currentNotification;
                                currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", statusCode, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            break;
                        case (int)callouts.HTTP_CALLOUT: // HttpClient (from .NET 4.5)
                            // The receiver's runtime type decides between the HttpClient-family
                            // path and the HttpWebRequest path.
                            Type t = args0.GetType();
                            if (t == null)
                            {
                                Log(1, "Type of args[0] returned as null so breaking.", "/home/team/Develop/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3758, "MgdExitedFunction64");
                            }
                            else
                            {
                                bool httpHandlerClass = false;
                                // Ordinal suffix matching also accepts any type whose full name
                                // ends with one of these names.
                                if (t.FullName.EndsWith("System.Net.Http.HttpClient", StringComparison.Ordinal)
                                        || t.FullName.EndsWith("System.Net.Http.HttpClientHandler", StringComparison.Ordinal)
                                        || t.FullName.EndsWith("System.Net.Http.SocketsHttpHandler", StringComparison.Ordinal))
                                {
                                    httpHandlerClass = true;
                                }
                                if (httpHandlerClass)
                                {
                                    if (fullname.StartsWith("System.Net.Http.HttpClient.SendAsync(") ||
                                    fullname.StartsWith("System.Net.Http.HttpClientHandler.SendAsync(") || fullname.StartsWith("System.Net.Http.HttpClient.GetAsync(") || fullname.StartsWith("System.Net.Http.SocketsHttpHandler.SendAsync("))
                                    {
                                        // The request message is taken from args1. A null request
                                        // is logged and ends the case without sending anything.
                                        HttpRequestMessage httpRequestMessage = (HttpRequestMessage)args1;
                                        if (httpRequestMessage == null)
                                        {
                                            Log(0, "Enter:HttpClient instance is passed null", "/home/team/Develop/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3775, "MgdExitedFunction64");
                                            break;
                                        }

                                        // A deferred completion report is scheduled only when
                                        // there is a returned Task and the sequence number is
                                        // positive. With a sequence number of 0, only the
                                        // immediate exit below is sent.
                                        if (returnValue != null && sequence_number > 0 ){
                                            Task returnedTaskVal = (Task) returnValue;
                                            TaskCompletionHandler.Handle(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, 0, query, sequence_number);
                                            isErrored = 1;
                                        }

                                        // The immediate report uses a fixed status of 200 and the
                                        // request URI as originally given, and carries the same
                                        // sequence number as the deferred report.
                                        IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore_HTTP(tlsData, functionID, 1, backendName, 200, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, httpRequestMessage.RequestUri.OriginalString, null, starttime, 0, sequence_number, isErrored);
                                        strspan = Marshal.PtrToStringAnsi(currentNotification);
                                    }
                                }
                                else
                                {
                                    if (fullname.StartsWith("System.Net.HttpWebRequest.GetResponse(") || fullname.StartsWith("System.Net.HttpWebRequest.BeginGetResponse("))
                                    {
                                        // On this path the request object is the receiver in
                                        // args0, and the call is reported the same way with a
                                        // fixed status of 200.
                                        HttpWebRequest httpWebRequest = (HttpWebRequest)args0;
                                        if (httpWebRequest == null)
                                        {
                                            Log(1, "Leave:HttpWebRequest instance is passed null for System.Net.HttpWebRequest.GetResponse", "/home/team/Develop/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3807, "MgdExitedFunction64");
                                            break;
                                        }

                                        IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore_HTTP(tlsData, functionID, 1, backendName, 200, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, httpWebRequest.RequestUri.OriginalString, null, starttime, 0, sequence_number, isErrored);
                                        strspan = Marshal.PtrToStringAnsi(currentNotification);
                                    }
                                }
                            }
                            break;

                        // The hash code of args0 correlates the deferred task report with this
                        // immediate exit. Both calls receive the same value.
                        case (int)callouts.REDIS: // Task
                            if (returnValue != null)
                            {
                                isErrored = 1;
                                Task returnedTaskVal = (Task)returnValue;
                                TaskCompletionHandler.Handle(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, args0.GetHashCode(), query, 0);
                            }
                            // GetHashCode returns an int, so unboxing it to Int32 for the bridge
                            // call always succeeds.
                            object query_id = args0.GetHashCode();
                            NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, (Int32)query_id, isErrored);
                            break;
                        // Synchronous reader and non-query calls pass 1 in the eighth bridge
                        // argument, and the async variants pass 0.
                        case (int)callouts.MSSQL_CALLOUT: // SqlCommand
                            if (fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader(") || fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader(") || fullname.StartsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery("))
                            {
                                object query_hash = args0.GetHashCode();
                                IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, (Int32)query_hash, isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            else if (fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteNonQueryAsync(") || fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReaderAsync(") || fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.InternalExecuteReaderAsync(") || fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteScalarAsync(") || fullname.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteXmlReaderAsync("))
                            {
                                // An async command's returned Task gets a deferred report keyed by
                                // the command's hash. The immediate exit is still sent straight
                                // after.
                                if (returnValue != null)
                                {
                                    Task returnedTaskVal = (Task)returnValue;
                                    TaskCompletionHandler.Handle(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, args0.GetHashCode(), query, 0);
                                    isErrored = 1;
                                }
                                object query_hash = args0.GetHashCode();
                                IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, (Int32)query_hash, isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            break;
                        // MySQL follows the SQL Server pattern: 1 in the eighth argument for the
                        // synchronous reader and 0 for the async methods. The native result is not
                        // stored in strspan here.
                        case (int)callouts.MYSQL_CALLOUT: // MySqlConnector
                            // System.Data.Common.DbDataReader has no args[0] so just list SqlCommand
                            if (fullname.StartsWith("MySqlConnector.MySqlCommand.ExecuteReader("))
                            {
                                object query_hash = args0.GetHashCode();
                                Int32 isAGeneratedTransaction = 0;
                                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, (Int32)query_hash, isErrored);
                            }
                            else if (fullname.StartsWith("MySqlConnector.MySqlCommand.ExecuteNonQueryAsync(") || fullname.StartsWith("MySqlConnector.MySqlCommand.ExecuteScalarAsync(") || fullname.StartsWith("MySqlConnector.MySqlCommand.ExecuteReaderAsync(") || fullname.StartsWith("MySqlConnector.MySqlCommand.ExecuteDbDataReaderAsync(") || fullname.StartsWith("MySql.Data.MySqlClient.MySqlCommand.ExecuteReaderAsync("))
                            {
                                // Schedules the completion report for the returned Task before
                                // sending the immediate exit, keyed by the command's hash.
                                if (returnValue != null)
                                {
                                    Task returnedTaskVal = (Task)returnValue;
                                    TaskCompletionHandler.Handle(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, args0.GetHashCode(), query, 0);
                                    isErrored = 1;
                                }
                                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, args0.GetHashCode(), isErrored);
                            }
                            break;

                        // PostgreSQL uses the same split as MySQL, with the synchronous
                        // ExecuteReader passing 1 and the async methods passing 0.
                        case (int)callouts.PG: // Npgsql
                            // System.Data.Common.DbDataReader has no args[0] so just list SqlCommand
                            if (fullname.StartsWith("Npgsql.NpgsqlCommand.ExecuteReader("))
                            {
                                object query_hash = args0.GetHashCode();
                                Int32 isAGeneratedTransaction = 0;
                                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1,null,null, starttime, (Int32)query_hash, isErrored);
                            }
                            else if (fullname.StartsWith("Npgsql.NpgsqlCommand.ExecuteNonQueryAsync(") || fullname.StartsWith("Npgsql.NpgsqlCommand.ExecuteScalarAsync(") || fullname.StartsWith("Npgsql.NpgsqlCommand.ExecuteDbDataReaderAsync(") || fullname.StartsWith("Npgsql.NpgsqlCommand.ExecuteReaderAsync("))
                            {
                                // Schedules the completion report for the returned Task before
                                // sending the immediate exit, keyed by the command's hash.
                                if (returnValue != null)
                                {
                                    Task returnedTaskVal = (Task)returnValue;
                                    TaskCompletionHandler.Handle(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, args0.GetHashCode(), query, 0);
                                    isErrored = 1;
                                }
                                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, args0.GetHashCode(), isErrored);
                            }
                            break;

                        case (int)callouts.MONGO_DB: // QualatraCalloutMongo
                            // The shared singleton is initialised with this exit's context before
                            // endCallout runs, so the two calls must stay in this order on the
                            // same instance.
                            QualatraCalloutMongo qualatraCalloutMongo = QualatraCalloutMongo.Instance;
                            qualatraCalloutMongo.Init(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0);
                            qualatraCalloutMongo.endCallout(args0, args1, args2, args3, args4, fullname, returnValue, query);
                            break;

                        case (int)callouts.COSMOS_DB: // QualatraCalloutCosmos

                            // Same two-step pattern as the Mongo case: Init stores the exit
                            // context, then endCallout reads the arguments and the return value.
                            QualatraCalloutCosmos qualatraCalloutCosmos = QualatraCalloutCosmos.Instance;
                            qualatraCalloutCosmos.Init(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0);
                            qualatraCalloutCosmos.endCallout(args0, args1, args2, args3, args4, fullname, returnValue, query);
                            break;

                        case (int)callouts.ORACLE: // OracleCommand

                            // The System.Data.OracleClient methods pass 0 in the eighth argument,
                            // while the synchronous managed-driver methods below pass 1.
                            if (fullname.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteReader(") || fullname.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal("))
                            {
                                IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, args0.GetHashCode(), isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }

                            else if (fullname.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader(") || fullname.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery("))
                            {
                                IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1,null,null, starttime, args0.GetHashCode(), isErrored);
                                strspan = Marshal.PtrToStringAnsi(currentNotification);
                            }
                            else if (fullname.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQueryAsync(") || fullname.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReaderAsync(") || fullname.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteScalarAsync(") || fullname.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteXmlReaderAsync("))
                            {
                                // The async managed-driver methods get a deferred task report plus
                                // an immediate exit. The immediate result is not converted into
                                // strspan.
                                if (returnValue != null)
                                {
                                    Task returnedTaskVal = (Task)returnValue;
                                    TaskCompletionHandler.Handle(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, args0.GetHashCode(), query, 0);
                                    isErrored = 1;
                                }
                                IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, args0.GetHashCode(), isErrored);
                            }
                            break;

                        // This callout type has no exit-side action.
                        case (int)callouts.CUSTOM_LOG:
                            break;

                        case (int)callouts.CUSTOM_ENTRY: // File IO
                            // Qualatra Callouts for File IO
                            strspan = Marshal.PtrToStringAnsi(NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, fullname, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0, isErrored));
                            IntPtr spanCurrentNotification = NativeMethodsWrapper.endFP_Bridge(tlsData, functionID, 0, starttime);
                            strspan = Marshal.PtrToStringAnsi(spanCurrentNotification);
                            break;

                        case (int)callouts.AZURE_FUNCTION: // TransactionEnd
                            // Only a returned Task is used to end the flow. Without one, the flow
                            // is ended by neither call in this case, and only the exit
                            // notification below is sent.
                            if (returnValue != null)
                            {
                                isErrored = 1;
                                Task returnedTaskVal = (Task)returnValue;
                                // The flow ends when the returned task completes.
                                TaskCompletionHandler.HandleTransactionEnd(returnedTaskVal, tlsData, functionID, backendName, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, null, starttime, args0.GetHashCode(), query, 0);
                            }
                            // Like the file-IO case, the full method name is sent as the backend
                            // name, with 1 in the eighth argument.
                            strspan = Marshal.PtrToStringAnsi(NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, fullname, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0, isErrored));
                            break;

                        case (int)callouts.RABBITMQ_CALLOUT: // RabbitMQModelBase
                            // Consume and publish calls send the same notification, with the
                            // backend name and 1 in the eighth argument.
                            if (fullname.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume("))
                            {
                                string destination = args1.ToString();
                                strspan = Marshal.PtrToStringAnsi(NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0, isErrored));
                            }
                            else if (fullname.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish("))
                            {
                                string destination = args2.ToString();
                                strspan = Marshal.PtrToStringAnsi(NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, backendName, -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0, isErrored));
                            }
                            break;

                        case (int)callouts.TX_EXIT: // HttpModule Dispose method
                            // Frees the native per-thread data without checking the helper depth
                            // or the end flag.
                            NativeMethodsWrapper.freeTLSData(tlsData);
                            break;

                        case (int)callouts.MOVENEXT_METHOD: // HttpHandler
                            // tlsData is never zero at this point, because the method returned
                            // early on zero at the top.
                            if (tlsData == IntPtr.Zero)
                            {
                                break;
                            }
                            // The notification is sent before the depth is lowered, and no data is
                            // freed on this path even when the depth reaches zero.
                            strspan = Marshal.PtrToStringAnsi(NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored));
                            HelperThreadLocal.reduceHelperDepth();
                            break;
                        default:
                            // A callout type that matches no case is reported as a plain exit with
                            // an empty backend name and status -1.
                            strspan = Marshal.PtrToStringAnsi(NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored));
                            break;
                    }
                }
                else
                {
                    // A method that is not a callout is still reported as a timed exit, with an
                    // empty backend name, status -1 and no correlation hash.
                    IntPtr currentNotification = NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, functionID, 1, "", -1, duration, (UInt64)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, starttime, 0, isErrored);
                    strspan = Marshal.PtrToStringAnsi(currentNotification);
                }
            }
            catch (Exception exception)
            {
                // Only the line number of the first stack frame is added to the log entry, and the
                // exception is not rethrown to the rewritten method.
                var line = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
                Log(1, "Exception Occurred: For method: [" + fullname + "] for thread id: ["+ Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + exception.Message + "---line no="+ line.ToString(),
                    "/home/team/Develop/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 4118, "MgdExitedFunction64");
            }
        }
		
	}
}
