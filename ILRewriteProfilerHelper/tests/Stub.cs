/*
 * Sets up the native library through process environment variables. The static constructor writes
 * the method table to a per-process temp folder. Reset chooses a new numbered events file and
 * resets the settings, and Events reads that same file back. Enter and Exit call
 * MgdEnteredFunction64 and MgdExitedFunction64 as a rewritten method would, and Exit hands the
 * entry's outputs and start time back to the helper. All of this is shared process-wide state, so
 * tests must not run in parallel. ServeOnce is a one-request HTTP server for real outbound calls,
 * and Now supplies the timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the native stand-in at the method table of these tests and at a fresh events file for
/// each test, through the process environment it reads.
/// </summary>
public static class Stub
{
    /// <summary>
    /// setenv changes the native process environment the native library reads. On Unix,
    /// Environment.SetEnvironmentVariable changes only the runtime's own copy. It comes from libc,
    /// so this runs only on Unix-like systems.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int setenv(string name, string value, int overwrite);

    // Function ids of the table; names as the profiler reports them.
    public const long ProcessRequest = 1, DisposeContext = 2, HttpClientSendAsync = 3, FaultyMethod = 4, PlainMethod = 5,
        HandlerSendAsync = 6, FaultyProcessRequest = 7;

    /// <summary>
    /// Each row is tab-separated: the id, a second numeric column, then the method name as
    /// reported, with optional trailing fields. The tests expect ids 4 and 31, whose last field is
    /// 1, to throw HavocException on entry. Row order and gaps in the ids do not matter to the
    /// tests.
    /// </summary>
    private static readonly string[] Table =
    {
        "1\t35\tMicrosoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync(Microsoft.AspNetCore.Hosting.HostingApplication+Context)",
        "2\t4\tMicrosoft.AspNetCore.Hosting.HostingApplication.DisposeContext(Microsoft.AspNetCore.Hosting.HostingApplication+Context,System.Exception)",
        "3\t3\tSystem.Net.Http.HttpClient.SendAsync(System.Net.Http.HttpRequestMessage,System.Threading.CancellationToken)",
        "4\t3\tSystem.Net.Http.HttpClient.GetAsync(System.String)\t1",
        "5\t0\tTests.Plain.Work()",
        "6\t3\tSystem.Net.Http.SocketsHttpHandler.SendAsync(System.Net.Http.HttpRequestMessage,System.Threading.CancellationToken)",
        "7\t35\tMicrosoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync(Microsoft.AspNetCore.Hosting.HostingApplication+Context)\t1",
        "8\t4\tMicrosoft.AspNetCore.Hosting.HostingApplication.DisposeContext(Microsoft.AspNetCore.Hosting.HostingApplication+Context,System.Exception)\t1",
        "10\t10\tMicrosoft.Data.SqlClient.SqlCommand.ExecuteReader(System.Data.CommandBehavior)",
        "11\t10\tMicrosoft.Data.SqlClient.SqlCommand.ExecuteNonQueryAsync(System.Threading.CancellationToken)",
        "12\t10\tSystem.Data.SqlClient.SqlCommand.InternalExecuteNonQuery(System.Threading.Tasks.TaskCompletionSource`1,System.String,System.Boolean,System.Int32)",
        "13\t29\tMySqlConnector.MySqlCommand.ExecuteReader(System.Data.CommandBehavior)",
        "14\t29\tMySql.Data.MySqlClient.MySqlCommand.ExecuteReaderAsync(System.Threading.CancellationToken)",
        "15\t20\tNpgsql.NpgsqlCommand.ExecuteReader(System.Data.CommandBehavior)",
        "16\t20\tNpgsql.NpgsqlCommand.ExecuteNonQueryAsync(System.Threading.CancellationToken)",
        "17\t28\tOracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader()",
        "18\t28\tOracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQueryAsync(System.Threading.CancellationToken)",
        "20\t3\tSystem.Net.HttpWebRequest.GetResponse()",
        "21\t5\tSystem.Net.HttpWebRequest.GetRequestStream()",
        "22\t83\tTests.Audit.Write(System.String,System.String)\t0\t2",
        "23\t5\tlog4net.ILog.Error(System.Object)",
        "24\t5\tNLog.Logger.Error(System.String)",
        "25\t5\tMicrosoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException(System.Exception,System.String)",
        "26\t5\tSystem.Threading.ThreadPool.QueueUserWorkItemHelper(System.Threading.WaitCallback,System.Object,System.Threading.ExecutionContext&,System.Boolean)",
        "27\t5\tSystem.Threading.IThreadPoolWorkItem.ExecuteWorkItem()",
        "28\t6\tTests.Jobs.Nightly()",
        "31\t6\tTests.Jobs.Weekly()\t1",
        "30\t10\tMicrosoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString",
        "29\t0\tSystem.Net.Sockets.Socket.InitializeSockets()",
        "40\t35\tMicrosoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync",
        "41\t4\tMicrosoft.AspNetCore.Hosting.HostingApplication.DisposeContext",
        "42\t3\tSystem.Net.Http.HttpClient.SendAsync",
        "43\t0\tTests.Plain.Work32",
        "50\t10\tSystem.Data.IDbCommand.ExecuteReader()",
        "51\t3\tSystem.Net.Http.HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)",
        "52\t5\tlog4net.ILog.Error(System.Object)",
        "53\t10\tSystem.Data.SqlClient.SqlCommand.ExecuteReader(System.Data.CommandBehavior)",
        "60\t15\tMongoDB.Driver.Core.WireProtocol.CommandWireProtocol`1.ExecuteAsync(MongoDB.Driver.Core.Connections.IConnection,System.Threading.CancellationToken)",
        "61\t36\tMicrosoft.Azure.Cosmos.ClientContextCore.ProcessResourceOperationStreamAsync(System.String,Microsoft.Azure.Documents.ResourceType,Microsoft.Azure.Documents.OperationType)",
        "70\t13\tRabbitMQ.Client.Impl.ModelBase.BasicPublish(System.String,System.String,System.Boolean,RabbitMQ.Client.IBasicProperties,System.ReadOnlyMemory`1)",
        "71\t13\tRabbitMQ.Client.Impl.ModelBase.BasicConsume(System.String,System.Boolean,System.String,System.Boolean,System.Boolean,System.Collections.Generic.IDictionary`2,RabbitMQ.Client.IBasicConsumer)",
        "80\t111\tMicrosoft.Azure.Functions.Worker.FunctionsApplication.InvokeFunctionAsync(Microsoft.Azure.Functions.Worker.FunctionContext)",
        "81\t111\tMicrosoft.Azure.Functions.Worker.Extensions.Http.AspNetCore.FunctionsHttpProxyingMiddleware.AddHttpContextToFunctionContext(Microsoft.Azure.Functions.Worker.FunctionContext,Microsoft.AspNetCore.Http.HttpContext)",
        "82\t111\tMicrosoft.Azure.WebJobs.Host.Executors.FunctionExecutor.ExecuteWithWatchersAsync(Microsoft.Azure.WebJobs.Host.Executors.IFunctionInstanceEx,Microsoft.Azure.WebJobs.Host.Executors.ParameterHelper,Microsoft.Extensions.Logging.ILogger,System.Threading.CancellationTokenSource)",
        "83\t111\tMicrosoft.Azure.WebJobs.Host.Executors.FunctionInvoker`2.InvokeAsync(System.Object,System.Object[])",
        "54\t3\tSystem.Net.WebRequest.GetResponse()",
        "55\t20\tNpgsql.NpgsqlCommand.ExecuteReader()",
        "56\t13\tRabbitMQ.Client.IModel.QueueDeclare(System.String,System.Boolean,System.Boolean,System.Boolean,System.Collections.Generic.IDictionary`2)",
        "19\t16\tStackExchange.Redis.ConnectionMultiplexer.ExecuteAsyncImpl(StackExchange.Redis.Message,StackExchange.Redis.ResultProcessor`1,System.Object,StackExchange.Redis.ServerEndPoint)",
    };

    /// <summary>
    /// Adding the process id keeps test runs in separate processes from sharing files.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "ilrewrite-tests-" + Environment.ProcessId);
    /// <summary>
    /// This is the number of the current events file; Reset increments it and Events reads the file
    /// with the same number.
    /// </summary>
    private static int s_count;

    /// <summary>
    /// A module initializer runs when the assembly loads. Forcing the static constructor here sets
    /// the environment before any test calls a hook.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Stub).TypeHandle);
    }

    static Stub()
    {
        // The table is written to a file and its path exported, so the native side can read it.
        Directory.CreateDirectory(Folder);
        string table = Path.Combine(Folder, "methods.tsv");
        File.WriteAllLines(table, Table);
        setenv("ILREWRITE_STUB_METHODS", table, 1);
        setenv("ILREWRITE_STUB_LOG_LEVEL", "1", 1);
    }

    /// <summary>
    /// Starts a new events file and sets the given settings (all others 0).
    /// </summary>
    public static void Reset(params (string Name, string Value)[] settings)
    {
        // The pre-increment makes the first Reset use events-1.txt, and each later one a new file.
        string events = Path.Combine(Folder, "events-" + (++s_count) + ".txt");
        setenv("ILREWRITE_STUB_EVENTS", events, 1);
        // These five settings are emptied first, so a value set by an earlier test does not carry
        // over.
        foreach (string name in new[] { "REQ_CAPTURE", "RESP_CAPTURE", "CORRELATION_HEADER", "DATA_TRANSFER", "STACKTRACE" })
        {
            setenv("ILREWRITE_STUB_" + name, "", 1);
        }
        // Given settings are applied after the clearing, so they override it.
        foreach (var (name, value) in settings)
        {
            setenv("ILREWRITE_STUB_" + name, value, 1);
        }
        // No flow of an earlier test stays current on this thread or in this async flow.
        ILRewriteProfilerHelper.CallContext.LogicalSetData("TLSDATA", null);
        // The native TLS flow pointer is cleared as well, because a flow left current would make
        // hooks report under it.
        ILRewriteProfilerHelper.Transport.NativeMethodsWrapper.setTlsData_Bridge(IntPtr.Zero);
        // The depth slot may still be null before the helper first creates it.
        if (ILRewriteProfilerHelper.HelperThreadLocal.helperDepthSlot != null)
        {
            System.Threading.Thread.SetData(ILRewriteProfilerHelper.HelperThreadLocal.helperDepthSlot, IntPtr.Zero);
        }
    }

    public static List<string> Events()
    {
        string events = Path.Combine(Folder, "events-" + s_count + ".txt");
        // If nothing has written the file yet, this gives an empty list rather than throwing.
        return File.Exists(events) ? File.ReadAllLines(events).ToList() : new List<string>();
    }

    /// <summary>
    /// Starts a flow on this thread as an inbound request does and returns its hosting context.
    /// </summary>
    public static HostingContext StartFlow()
    {
        // The context is empty, so the flow's url has no path or query.
        var hosting = new HostingContext(new Microsoft.AspNetCore.Http.DefaultHttpContext());
        Enter(ProcessRequest, null, hosting);
        return hosting;
    }

    public static void EndFlow(HostingContext hosting)
    {
        // DisposeContext entry then exit ends the flow that StartFlow began.
        Enter(DisposeContext, null, hosting);
        Exit(DisposeContext, null, hosting);
    }

    /// <summary>
    /// The entry hook as the rewritten method calls it; returns what it filled in.
    /// </summary>
    public static (string BackendName, string Query, long Sequence, long Start) Enter(long finfo, object args0, object args1 = null, object args2 = null, object args3 = null)
    {
        string backendName = null, query = null;
        // The start time is taken once, so the value given to the hook is the one returned for
        // Exit.
        long sequence = 0, start = Now();
        ILRewriteProfilerHelper.ProfilerHelper.MgdEnteredFunction64(0, finfo, start, args0, args1, args2, args3, null, ref backendName, ref query, ref sequence);
        // Callers hand this tuple to Exit unchanged.
        return (backendName, query, sequence, start);
    }

    /// <summary>
    /// args3 comes before args2 in this list, so positional callers can set args3 without args2.
    /// </summary>
    public static void Exit(long finfo, object args0, object args1 = null, object returnValue = null, (string BackendName, string Query, long Sequence, long Start) entry = default, object args3 = null, object args2 = null)
    {
        // A default entry has Start 0, so Now() is used in its place.
        ILRewriteProfilerHelper.ProfilerHelper.MgdExitedFunction64(0, finfo, entry.Start == 0 ? Now() : entry.Start, args0, args1, args2, args3, null, entry.BackendName, returnValue, entry.Query, entry.Sequence);
    }

    /// <summary>
    /// Answers one HTTP request on 127.0.0.1 with the status and keeps the request's header lines;
    /// Join the thread before reading them.
    /// </summary>
    public static (int Port, System.Threading.Thread Server, List<string> Headers) ServeOnce(int status)
    {
        // Port 0 lets the OS choose a free port, which is read back after Start.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var headers = new List<string>();
        var server = new System.Threading.Thread(() =>
        {
            // Only one connection is accepted, and then the listener stops.
            using (var connection = listener.AcceptTcpClient())
            {
                var stream = connection.GetStream();
                var reader = new StreamReader(stream);
                // Reading stops at the empty line after the headers, or at end of stream. The
                // request line is stored as the first entry.
                for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                {
                    headers.Add(line);
                }
                // The reply has Content-Length 0 and Connection: close, so the client neither
                // waits for a body nor reuses the socket.
                byte[] answer = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
            }
            listener.Stop();
        });
        server.Start();
        // After Start, LocalEndpoint holds the port the OS assigned.
        return (((System.Net.IPEndPoint)listener.LocalEndpoint).Port, server, headers);
    }

    public static long Now()
    {
        // Ticks are 100 ns each, so dividing by 10 gives microseconds since the Unix epoch. For
        // example, one second after the epoch is 10,000,000 ticks, which becomes 1,000,000.
        return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).Ticks / 10;
    }
}
