using System;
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
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "select 40 + 2";
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        using (var reader = (System.Data.IDataReader)IDbCommandCallout.ExecuteReader(command, 0, 0, 50))
        {
            Assert.True(reader.Read());
            Assert.Equal(42L, reader.GetInt64(0));
        }
        command.CommandText = "select 'a' || 'b'";
        Assert.Equal("ab", DbCommandCallout.ExecuteScalar(command, 0, 0, 50));
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("IDbCommand.ExecuteReader()") && e.Contains("event=0 url=select 40 + 2 "));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("IDbCommand.ExecuteReader()") && e.Contains("event=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("event=0 url=select 'a' || 'b' "));
    }

    [Fact]
    public async Task HttpClientWrapperSendsTheRequestAndReportsTheCall()
    {
        var client = new HttpClient(new Answer());
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        var response = await (Task<HttpResponseMessage>)HttpClientCallout.SendAsync(client, new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:9/stock"), 0, 0, 51);
        Stub.EndFlow(flow);

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)") && e.Contains("event=0"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)") && e.Contains("event=1"));
    }

    [Fact]
    public async Task HttpWrappersCallTheLocalEndpoint()
    {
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
        var answer = await (Task<HttpResponseMessage>)HttpClientCallout.GetAsync(new HttpClient(), $"http://127.0.0.1:{clientPort}/stock", 0, 0, 51);
        server.Join();
        clientServer.Join();
        Stub.EndFlow(flow);

        Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
        var events = Stub.Events();
        string header = events.Single(e => e.StartsWith("getCallOutInfoHeader") && e.Contains($":{port}/orders")).Split("header=")[1];
        Assert.Contains("QualatraNDFPInstance: " + header, headers);
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("WebRequest.GetResponse()") && e.Contains("event=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync(System.Net.Http.HttpRequestMessage)") && e.Contains("event=1"));
    }

    [Fact]
    public void WrappersWhoseServerIsNotHereReportAndPassTheOutcomeOn()
    {
        var command = new Npgsql.NpgsqlCommand("select 1", new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=1"));
        var sqlCommand = new Microsoft.Data.SqlClient.SqlCommand("select 1", new Microsoft.Data.SqlClient.SqlConnection("Server=127.0.0.1,1"));
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        Assert.Null(NpgsqlCallout.ExecuteReader(command, 0, 0, 55));
        Assert.Throws<System.Reflection.TargetInvocationException>(() => SqlCommandCallout.ExecuteReader(sqlCommand, 0, 0, 53));
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("NpgsqlCommand.ExecuteReader()") && e.Contains("event=0"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("NpgsqlCommand.ExecuteReader()") && e.Contains("event=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=0 url=select 1 "));
        Assert.DoesNotContain(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=1"));
    }

    [Fact]
    public void RabbitMqWrapperDeclaresTheQueueOnTheBroker()
    {
        var factory = new RabbitMQ.Client.ConnectionFactory { HostName = "127.0.0.1" };
        using var connection = factory.CreateConnection();
        using var channel = connection.CreateModel();
        var declared = (RabbitMQ.Client.QueueDeclareOk)RabbitMQCallout.QueueDeclare(channel, "", false, true, true, null, 0, 0, 56);

        Assert.StartsWith("amq.gen-", declared.QueueName);
        Assert.Equal(0u, channel.MessageCount(declared.QueueName));
    }

    [Fact]
    public void LoggerWrapperDumpsTheMessageAndLogs()
    {
        var appender = new log4net.Appender.MemoryAppender();
        log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(CalloutWrapperTests).Assembly), appender);
        log4net.ILog logger = log4net.LogManager.GetLogger(typeof(CalloutWrapperTests));
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();

        LoggerCallout.Error(logger, "card rejected", 0, 0, 52);
        LoggerCallout.Error(logger, new InvalidOperationException("timeout"), 0, 0, 52);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("dumpLogMessage") && e.EndsWith("message=card rejected"));
        Assert.Contains(events, e => e.StartsWith("dumpLogMessage") && e.EndsWith("message=timeout"));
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

        object result = GenericCallout.GenericWrapper(0, 7001, 53);
        Stub.EndFlow(flow);

        Assert.Null(result);
        Assert.Equal(1, calls);
        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=0"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("SqlCommand.ExecuteReader") && e.Contains("event=1"));
    }

    private class Answer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Created));
        }
    }
}
