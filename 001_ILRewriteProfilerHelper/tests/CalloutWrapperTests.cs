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
