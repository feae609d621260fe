/*
 * Drives each callout wrapper against a real or fake target and checks three things: the call
 * still does its job, entry and exit reports are recorded around it, and a failure from the target
 * reaches the caller unchanged. Targets include an in-memory SQLite database, HttpClient handlers
 * that answer or refuse, one-shot local HTTP servers from Stub.ServeOnce, and database clients
 * whose connections are never opened. Others are a RabbitMQ broker on the local host, a log4net
 * memory appender and a private Transport class called through reflection. The wrappers return
 * object, so results are cast back to the type the wrapped method returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Callouts;
using Microsoft.Data.Sqlite;
using Xunit;

public class CalloutWrapperTests
{
    [Fact]
    public void DbCommandWrapperRunsTheQueryAndReportsEntryAndExit()
    {
        // An in-memory SQLite database lets the command wrappers run real queries without a
        // server; the using declaration keeps the connection open until the test ends.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "select 40 + 2";
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // The last three arguments go to the hook; the count check below shows that the reported
        // method name follows the final one (50 here), not the wrapper's own name.
        using (var reader = (System.Data.IDataReader)IDbCommandCallout.ExecuteReader(command, 0, 0, 50))
        {
            Assert.True(reader.Read());
            Assert.Equal(42L, reader.GetInt64(0));
        }
        command.CommandText = "select 'a' || 'b'";
        // Both wrappers run the SQLite command and return its scalar unchanged.
        Assert.Equal("ab", DbCommandCallout.ExecuteScalar(command, 0, 0, 50));
        Assert.Equal("ab", SqlCommandCallout.ExecuteScalar(command, 0, 0, 53));
        command.CommandText = "create table t(x); insert into t values (1), (2)";
        // The two inserted rows give a non-query result of 2, passed through as is.
        Assert.Equal(2, SqlCommandCallout.ExecuteNonQuery(command, 0, 0, 53));
        // A failing command reaches the caller after its exit event; a method that is not a
        // callout sends no event at all.
        command.CommandText = "select * from missing";
        Assert.Throws<SqliteException>(() => IDbCommandCallout.ExecuteReader(command, 0, 0, 50));
        Assert.Throws<SqliteException>(() => IDbCommandCallout.ExecuteNonQuery(command, 0, 0, 50));
        command.CommandText = "select count(*) from t";
        ((IDisposable)IDbCommandCallout.ExecuteReader(command, 0, 0, 9)).Dispose();
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("IDbCommand.ExecuteReader()") && e.Contains("event=0 url=select 40 + 2 "));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("IDbCommand.ExecuteReader()") && e.Contains("event=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("event=0 url=select 'a' || 'b' "));
        // Four calls pass 50: the first reader, the ExecuteScalar through DbCommandCallout and
        // both failing calls. Each gives exactly one entry and one exit, so the failures still
        // report their exit.
        Assert.Equal(4, events.Count(e => e.StartsWith("SendToNDC ") && e.Contains("IDbCommand.ExecuteReader() event=0")));
        Assert.Equal(4, events.Count(e => e.StartsWith("SendToNDC ") && e.Contains("IDbCommand.ExecuteReader() event=1")));
        // A blank method field would show as "method= " with a space; none may appear, so the call
        // with 9 produced no report with an empty name.
        Assert.DoesNotContain(events, e => e.Contains("method= "));
    }

    [Fact]
    public async Task HttpClientWrapperSendsTheRequestAndReportsTheCall()
    {
        // The Answer handler replies 201 Created without network traffic, so the status checked
        // below proves the wrapper returned the handler's response.
        var client = new HttpClient(new Answer());
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // The cast recovers the task that HttpClient.SendAsync gave back through the object-typed
        // wrapper.
        var response = await (Task<HttpResponseMessage>)HttpClientCallout.SendAsync(client, new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:9/stock"), 0, 0, 51);
        Stub.EndFlow(flow);

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)") && e.Contains("event=0"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)") && e.Contains("event=1"));

        // A failed request faults the returned task, in each wrapper.
        var refused = new HttpClient(new Refuse());
        // The three calls cover the plain request overload, the overload with the extra option and
        // token arguments, and GetAsync with a URL string.
        await Assert.ThrowsAsync<HttpRequestException>(() => (Task<HttpResponseMessage>)HttpClientCallout.SendAsync(refused, new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:9/stock"), 0, 0, 51));
        await Assert.ThrowsAsync<HttpRequestException>(() => (Task<HttpResponseMessage>)HttpClientCallout.SendAsync(refused, new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:9/stock"), 0, CancellationToken.None, 0, 0, 51));
        await Assert.ThrowsAsync<HttpRequestException>(() => (Task<HttpResponseMessage>)HttpClientCallout.GetAsync(refused, "http://127.0.0.1:9/stock", 0, 0, 51));
    }

    [Fact]
    public async Task HttpWrappersCallTheLocalEndpoint()
    {
        // Each ServeOnce call gives a port, the server's thread and the list of header lines it
        // received; two servers keep the WebRequest and HttpClient paths apart.
        var (port, server, headers) = Stub.ServeOnce(202);
        var (clientPort, clientServer, _) = Stub.ServeOnce(404);
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
#pragma warning disable SYSLIB0014
        var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/orders");
#pragma warning restore SYSLIB0014

        using (var response = (HttpWebResponse)WebRequestCallout.GetResponse(request, 0, 0, 54))
        {
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        }
        // A fresh HttpClient with the default handler really connects to the second server, whose
        // 404 must come back as a response rather than as an exception.
        var answer = await (Task<HttpResponseMessage>)HttpClientCallout.GetAsync(new HttpClient(), $"http://127.0.0.1:{clientPort}/stock", 0, 0, 51);
        // Joining both server threads makes sure they have finished with their requests before the
        // header list is inspected.
        server.Join();
        clientServer.Join();
        Stub.EndFlow(flow);

        Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
        var events = Stub.Events();
        // The header value is whatever follows "header=" in the single getCallOutInfoHeader report
        // for this URL.
        string header = events.Single(e => e.StartsWith("getCallOutInfoHeader") && e.Contains($":{port}/orders")).Split("header=")[1];
        // The server records header lines as "name: value", so this proves the value the hook
        // reported was put on the outgoing request.
        Assert.Contains("QualatraNDFPInstance: " + header, headers);
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("WebRequest.GetResponse()") && e.Contains("event=1"));
        // The end event names the thread of the begin event, wherever the continuation ran.
        Assert.Equal(ThreadOf(events, "HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)", 0), ThreadOf(events, "HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)", 1));
    }

    [Fact]
    public async Task FailedHttpWebRequestsReachTheCallerAfterTheExitEvent()
    {
        // Three servers answer with error statuses so the response calls fail, and one answers 200
        // for the request that carries a body.
        var (port, server, headers) = Stub.ServeOnce(404);
        var (asyncPort, asyncServer, _) = Stub.ServeOnce(500);
        var (syncPort, syncServer, _) = Stub.ServeOnce(503);
        var (bodyPort, bodyServer, _) = Stub.ServeOnce(200);
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
#pragma warning disable SYSLIB0014
        // HttpWebRequest turns the 404 into a WebException; the wrapper must let it through after
        // reporting the exit.
        Assert.Throws<WebException>(() => HttpWebRequestCallout.GetResponse(WebRequest.Create($"http://127.0.0.1:{port}/missing"), 0, 0, 20));
        await Assert.ThrowsAsync<WebException>(() => (Task<WebResponse>)WebRequestCallout.GetResponseAsync(WebRequest.Create($"http://127.0.0.1:{asyncPort}/busy"), 0, 0, 54));
        Assert.Throws<WebException>(() => WebRequestCallout.GetResponse(WebRequest.Create($"http://127.0.0.1:{syncPort}/busy"), 0, 0, 54));
        var post = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{bodyPort}/orders");
#pragma warning restore SYSLIB0014
        post.Method = "POST";
        // Only the request-stream call goes through a wrapper here; the single byte written is the
        // body.
        using (var body = (Stream)HttpWebRequestCallout.GetRequestStream(post, 0, 0, 21))
        {
            body.WriteByte(1);
        }
        // The response is taken directly, outside any wrapper, so it adds no GetResponse report of
        // its own.
        post.GetResponse().Dispose();
        server.Join();
        asyncServer.Join();
        syncServer.Join();
        bodyServer.Join();
        Stub.EndFlow(flow);

        var events = Stub.Events();
        // A request without a body carries the correlation header too.
        string header = events.Single(e => e.StartsWith("getCallOutInfoHeader") && e.Contains($":{port}/missing")).Split("header=")[1];
        Assert.Contains("QualatraNDFPInstance: " + header, headers);
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpWebRequest.GetResponse() event=1"));
        // The "method=" prefix keeps HttpWebRequest.GetResponse() out; the two matches are the
        // async and the sync call passing 54, both reported under WebRequest.GetResponse().
        Assert.Equal(2, events.Count(e => e.StartsWith("SendToNDC ") && e.Contains("method=System.Net.WebRequest.GetResponse() event=1")));
        // First picks the earliest reports, which belong to the async call above, so its exit must
        // carry the thread of its entry.
        Assert.Equal(ThreadOf(events, "method=System.Net.WebRequest.GetResponse()", 0), ThreadOf(events, "method=System.Net.WebRequest.GetResponse()", 1));
        // The body request's exit gives its URL as scheme, host, NA and host:port/path joined by
        // pipes, and carries calloutDone=1.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("GetRequestStream() event=1") && e.Contains($"url=http|127.0.0.1|NA|127.0.0.1:{bodyPort}/orders ") && e.Contains("calloutDone=1"));
    }

    [Fact]
    public void WrappersWhoseServerIsNotHereReportAndPassTheOutcomeOn()
    {
        // None of these connections is opened, so each provider rejects its command with
        // InvalidOperationException; the hosts and ports only feed the backend fields.
        var command = new Npgsql.NpgsqlCommand("select 1", new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=1"));
        var sqlCommand = new Microsoft.Data.SqlClient.SqlCommand("select 1", new Microsoft.Data.SqlClient.SqlConnection("Server=127.0.0.1,1"));

        var clientCommand = new System.Data.SqlClient.SqlCommand("select 1", new System.Data.SqlClient.SqlConnection("Server=127.0.0.1,1"));
        var oracleCommand = new Oracle.ManagedDataAccess.Client.OracleCommand("select 1 from dual", new Oracle.ManagedDataAccess.Client.OracleConnection("Data Source=127.0.0.1:1/XE"));
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // The provider's own exception reaches the caller, after the exit event.
        Assert.Throws<InvalidOperationException>(() => NpgsqlCallout.ExecuteReader(command, 0, 0, 55));
        Assert.Throws<InvalidOperationException>(() => SqlCommandCallout.ExecuteReader(sqlCommand, 0, 0, 53));
        // The System.Data.SqlClient command goes through both the behavior overload and
        // RunExecuteReader.
        Assert.Throws<InvalidOperationException>(() => SqlCommandCallout.ExecuteReaderWithBehavior(clientCommand, 0, 0, 0, 53));
        Assert.Throws<InvalidOperationException>(() => SqlCommandCallout.RunExecuteReader(clientCommand, 0, 1, false, "ExecuteReader", 0, 0, 53));
        Assert.Throws<InvalidOperationException>(() => OracleCommandCallout.ExecuteReader(oracleCommand, 0, 0, 17));
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("NpgsqlCommand.ExecuteReader()") && e.Contains("event=0"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("NpgsqlCommand.ExecuteReader()") && e.Contains("event=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=0 url=select 1 "));
        // Three: the three failing calls passing 53, each still reporting an exit.
        Assert.Equal(3, events.Count(e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=1")));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("OracleCommand.ExecuteReader() event=1"));
    }

    [Fact]
    public void RabbitMqWrapperDeclaresTheQueueOnTheBroker()
    {
        // Needs a RabbitMQ broker on the local host with default settings; this test checks no
        // events.
        var factory = new RabbitMQ.Client.ConnectionFactory { HostName = "127.0.0.1" };
        using var connection = factory.CreateConnection();
        using var channel = connection.CreateModel();
        // An empty queue name asks the broker to generate one, which it prefixes with amq.gen-;
        // the wrapper passes the client's QueueDeclareOk through.
        var declared = (RabbitMQ.Client.QueueDeclareOk)RabbitMQCallout.QueueDeclare(channel, "", false, true, true, null, 0, 0, 56);

        Assert.StartsWith("amq.gen-", declared.QueueName);
        // A freshly declared queue holds no messages, and asking the broker for the count confirms
        // the declaration reached it.
        Assert.Equal(0u, channel.MessageCount(declared.QueueName));

        // On a closed channel the caller gets the client's error, not null.
        channel.Close();
        Assert.Throws<RabbitMQ.Client.Exceptions.AlreadyClosedException>(() => RabbitMQCallout.BasicGet(channel, declared.QueueName, true, 0, 0, 56));
        Assert.Throws<RabbitMQ.Client.Exceptions.AlreadyClosedException>(() => RabbitMQCallout.QueueDeclare(channel, "", false, true, true, null, 0, 0, 56));
    }

    [Fact]
    public void LoggerWrapperDumpsTheMessageAndLogs()
    {
        // The memory appender keeps logged events in memory so the test can see that the real log
        // call was made.
        var appender = new log4net.Appender.MemoryAppender();
        // log4net keeps a repository per assembly, so the appender is attached to this assembly's
        // repository, where GetLogger below finds the logger.
        log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(CalloutWrapperTests).Assembly), appender);
        log4net.ILog logger = log4net.LogManager.GetLogger(typeof(CalloutWrapperTests));
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        LoggerCallout.Error(logger, "card rejected", 0, 0, 52);
        // The exception overload is covered too; its dump carries the exception's Message, here
        // "timeout".
        LoggerCallout.Error(logger, new InvalidOperationException("timeout"), 0, 0, 52);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("dumpLogMessage") && e.EndsWith("message=card rejected"));
        Assert.Contains(events, e => e.StartsWith("dumpLogMessage") && e.EndsWith("message=timeout"));
        // Only the string message is checked in the appender; the exception call is checked
        // through its dump alone.
        Assert.Contains(appender.GetEvents(), e => e.RenderedMessage == "card rejected");
    }

    [Fact]
    public void GenericWrapperCallsTheRegisteredDelegate()
    {
        int calls = 0;
        // The wrapper hands back a SqlDataReader; a call without one gives null.
        GenericCallout.hashMap[7001] = new Func<object>(() => { calls++; return null; });
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // With 53 as the last argument, the reports carry the SqlCommand.ExecuteReader name
        // checked below.
        object result = GenericCallout.GenericWrapper(0, 7001, 53);
        Stub.EndFlow(flow);

        Assert.Null(result);
        Assert.Equal(1, calls);
        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=0"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=1"));

        // The delegate's own exception reaches the caller, after the finish event.
        GenericCallout.hashMap[7002] = new Func<object>(() => throw new TimeoutException("reader"));
        // Events are cleared again so the check below sees only the failing call's reports; no new
        // flow is started for it.
        Stub.Reset();
        Assert.Throws<TimeoutException>(() => GenericCallout.GenericWrapper(0, 7002, 53));
        Assert.Contains(Stub.Events(), e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=1"));
    }

    [Fact]
    public void ReflectedWrappersFindTypedTargetsAndPassTheirFailuresOn()
    {
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        // Create on Transport returns its last argument, so "q" comes back through the wrapper
        // unchanged.
        Assert.Equal("q", ElasticsearchCallout.Create(new Transport(), new Uri("http://es:9200"), "GET", 5, "q", 0, 0, 55));
        // Null parameters make the target throw; Assert.Throws matches the exact type, so the
        // TimeoutException must arrive as itself and not wrapped.
        Assert.Throws<TimeoutException>(() => ElasticsearchCallout.Create(new Transport(), new Uri("http://es:9200"), "GET", 5, null, 0, 0, 55));
        // Execute on Transport always throws, so the MongoDB wrapper is checked only for passing
        // the failure on and reporting an exit.
        Assert.Throws<TimeoutException>(() => MongoDBCallout.Execute(new Transport(), null, CancellationToken.None, 0, 0, 60));
        Stub.EndFlow(flow);

        Assert.Contains(Stub.Events(), e => e.StartsWith("SendToNDC ") && e.Contains("CommandWireProtocol`1.ExecuteAsync") && e.Contains("event=1"));
    }

    // The thread id of the first report of the method with the given event kind.
    private static string ThreadOf(System.Collections.Generic.List<string> events, string method, int kind)
    {
        // Example: a line "SendToNDC ... method=M event=0 ... thread=7 hash=5" yields "7", the
        // text after " thread=" up to the next space.
        return events.First(e => e.StartsWith("SendToNDC ") && e.Contains($"{method} event={kind}")).Split(" thread=")[1].Split(' ')[0];
    }

    // Same shape as the client classes whose methods the wrappers call through reflection.
    private class Transport
    {
        /// <summary>
        /// Returns the parameters unchanged and throws TimeoutException when they are null, giving
        /// one success and one failure case.
        /// </summary>
        public object Create(Uri node, string method, int timeout, object parameters) => parameters ?? throw new TimeoutException("node");

        public object Execute(object connection, CancellationToken token) => throw new TimeoutException("wire");
    }

    /// <summary>
    /// Fails every send by throwing before any task exists, without using the network.
    /// </summary>
    private class Refuse : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            throw new HttpRequestException("refused");
        }
    }

    /// <summary>
    /// Answers every send with 201 Created without touching the network.
    /// </summary>
    private class Answer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Created));
        }
    }
}
