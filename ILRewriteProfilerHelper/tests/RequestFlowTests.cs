/*
 * Runs inbound ASP.NET Core request flows and outbound HttpClient calls through ProfilerHelper's
 * hooks. Enter and Exit call MgdEnteredFunction64 and MgdExitedFunction64 with only two arguments,
 * and Serve reproduces what the hosting layer does. ProcessRequestAsync entry starts the flow from
 * the HostingContext's HttpContext, the app runs, and the exit reports the status. DisposeContext
 * entry and exit then end the flow and free it. Outbound calls use PriteriaBeginMethod and
 * PriteriaEndMethod, which carry a CallTargetState from the first to the second. Recorder captures
 * the propagation header so it can be compared with the logged one.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ILRewriteProfilerHelper;
using Microsoft.AspNetCore.Http;
using Xunit;
using Hooks = ILRewriteProfilerHelper.ProfilerHelper;

/// <summary>
/// What HostingApplication.ProcessRequestAsync receives.
/// </summary>
public class HostingContext
{
    /// <summary>
    /// A null HttpContext is allowed here; one test uses it to check that the hook logs it and
    /// starts no flow.
    /// </summary>
    public HostingContext(HttpContext httpContext)
    {
        HttpContext = httpContext;
    }

    public HttpContext HttpContext { get; }
}

public class RequestFlowTests
{
    /// <summary>
    /// The header value contains a comma, so the correlation id is expected to be corr-1 and the
    /// captured header to show the comma as %2C.
    /// </summary>
    private static DefaultHttpContext Request(string path, string query)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = path;
        context.Request.QueryString = new QueryString(query);
        context.Request.Headers["X-Correlation-Id"] = "corr-1, extra";
        return context;
    }

    /// <summary>
    /// Entry outputs are discarded, and only the first two arguments are passed.
    /// </summary>
    private static void Enter(long finfo, object args0, object args1)
    {
        string backendName = null, query = null;
        long sequence = 0;
        Hooks.MgdEnteredFunction64(0, finfo, Stub.Now(), args0, args1, null, null, null, ref backendName, ref query, ref sequence);
    }

    /// <summary>
    /// No backend name, query or sequence from an entry is passed, so the exit hook gets null, null
    /// and 0.
    /// </summary>
    private static void Exit(long finfo, object args0, object args1, object returnValue = null)
    {
        Hooks.MgdExitedFunction64(0, finfo, Stub.Now(), args0, args1, null, null, null, null, returnValue, null, 0);
    }

    // The hosting layer's part: ProcessRequestAsync entry and exit around the app, then DisposeContext.
    private static void Serve(HttpContext context, Action app)
    {
        // The same HostingContext object is passed to all four hooks, so they all act on one flow.
        var hosting = new HostingContext(context);
        Enter(Stub.ProcessRequest, null, hosting);
        app();
        Exit(Stub.ProcessRequest, null, hosting);
        Enter(Stub.DisposeContext, null, hosting);
        Exit(Stub.DisposeContext, null, hosting);
    }

    [Fact]
    public void InboundRequestStartsReportsAndEndsItsFlow()
    {
        // Request capture is turned on, and the correlation header is named so its first value
        // goes into startFP.
        Stub.Reset(("REQ_CAPTURE", "1"), ("CORRELATION_HEADER", "X-Correlation-Id"));
        DefaultHttpContext context = Request("/orders", "?id=7");

        // The status set by the app is expected both in the ProcessRequestAsync exit and in endFP.
        Serve(context, () => context.Response.StatusCode = 201);

        var events = Stub.Events();
        string start = events.Single(e => e.StartsWith("startFP"));
        // The url joins path and query and then appends the method after a pipe.
        Assert.Contains("url=/orders?id=7|GET", start);
        Assert.Contains("corrId=corr-1 ", start);
        Assert.Contains(events, e => e.StartsWith("CaptureHeaders") && e.Contains("type=req") && e.Contains("X-Correlation-Id=corr-1%2C extra"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("ProcessRequestAsync") && e.Contains("url=/orders?id=7"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("ProcessRequestAsync") && e.Contains("event=1") && e.Contains("status=201"));
        // The second space-separated token of the startFP line is flow=<id>. It is used to match
        // endFP and freeTLSData.
        string flow = start.Split(' ')[1];
        Assert.Contains(events, e => e.StartsWith("endFP " + flow) && e.Contains("status=201"));
        // Freeing the flow is the last thing the DisposeContext exit leads to.
        Assert.Contains("freeTLSData " + flow + " known=1", events.Last());
    }

    [Fact]
    public void RequestHeadersAreCapturedOnlyWithTheCaptureFlag()
    {
        Stub.Reset();
        Serve(Request("/a", ""), () => { });

        Assert.DoesNotContain(Stub.Events(), e => e.StartsWith("CaptureHeaders") && e.Contains("type=req"));
    }

    [Fact]
    public void ArgumentWithoutHttpContextIsLoggedAndSkipped()
    {
        Stub.Reset();
        // A context without HttpContext must not start a flow.
        Enter(Stub.ProcessRequest, null, new HostingContext(null));

        var events = Stub.Events();
        Assert.DoesNotContain(events, e => e.StartsWith("startFP"));
        Assert.Contains(events, e => e.StartsWith("Log") && e.Contains("HttpContext is passed null"));
    }

    [Fact]
    public async Task OutboundHttpClientCallCarriesThePropagationHeaderAndReportsCompletion()
    {
        Stub.Reset();
        // Every request gets 202, and the handler keeps the propagation header it saw.
        var handler = new Recorder(HttpStatusCode.Accepted);
        var client = new HttpClient(handler);
        HttpContext context = Request("/call", "");
        var hosting = new HostingContext(context);
        // The flow is started by hand, since the outbound call must run while it is current.
        Enter(Stub.ProcessRequest, null, hosting);

        var request = new HttpRequestMessage(HttpMethod.Get, "http://backend.local:8080/api/items?x=1");
        CancellationToken token = CancellationToken.None;
        // Begin runs before SendAsync, so the header is already on the request. request and token
        // are passed by ref, and the returned state must go to PriteriaEndMethod.
        CallTargetState state = Hooks.PriteriaBeginMethod<object, HttpClient, HttpRequestMessage, CancellationToken>(client, Stub.HttpClientSendAsync, ref request, ref token);
        Task<HttpResponseMessage> task = client.SendAsync(request, token);
        // The end hook gets the pending task and must give back that same task, as Assert.Same
        // checks.
        Task<HttpResponseMessage> returned = Hooks.PriteriaEndMethod<object, HttpClient, Task<HttpResponseMessage>>(client, task, null, in state).GetReturnValue();
        // Awaiting before the inbound exit lets the completion report, with async=2, happen inside
        // the flow.
        await returned;
        Exit(Stub.ProcessRequest, null, hosting);
        Enter(Stub.DisposeContext, null, hosting);
        Exit(Stub.DisposeContext, null, hosting);

        var events = Stub.Events();
        string header = events.Single(e => e.StartsWith("getCallOutInfoHeader")).Split("header=")[1];
        Assert.Equal(header, handler.Header);
        // Here the backend's third field is the port, and the fourth is the full URL with its
        // query.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync") && e.Contains("backend=http|backend.local|8080|http://backend.local:8080/api/items?x=1"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCHttp") && e.Contains("status=202") && e.Contains("seq=1 async=2"));
        Assert.Same(task, returned);
    }

    [Fact]
    public void RequestMessageWithoutUriIsLoggedAndSkipped()
    {
        Stub.Reset();
        HttpContext context = Request("/call", "");
        var hosting = new HostingContext(context);
        Enter(Stub.ProcessRequest, null, hosting);

        // A message with no Uri leaves host, port and URL as NA. The exit is called with new,
        // different instances.
        Enter(Stub.HttpClientSendAsync, new HttpClient(), new HttpRequestMessage());
        Exit(Stub.HttpClientSendAsync, new HttpClient(), new HttpRequestMessage(), Task.FromResult(new HttpResponseMessage()));
        Exit(Stub.ProcessRequest, null, hosting);
        Enter(Stub.DisposeContext, null, hosting);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("HttpClient.SendAsync") && e.Contains("backend=http|NA|NA|NA"));
        // The failure in the exit hook is logged at level 1 with the hook's name, and the flow
        // still ends.
        Assert.Contains(events, e => e.StartsWith("Log level=1") && e.Contains("func=MgdExitedFunction64"));
        Assert.Contains(events, e => e.StartsWith("endFP"));
    }

    [Fact]
    public async Task FaultyOutboundCallThrowsHavocExceptionIntoTheCaller()
    {
        Stub.Reset();
        HttpContext context = Request("/fault", "");
        var hosting = new HostingContext(context);
        Enter(Stub.ProcessRequest, null, hosting);
        var client = new HttpClient(new Recorder(HttpStatusCode.OK));
        var request = new HttpRequestMessage(HttpMethod.Get, "http://backend.local/x");
        CancellationToken token = CancellationToken.None;

        // Stub.FaultyMethod is id 4, GetAsync, and it carries the trailing 1 in the table. Begin
        // throws HavocException into the caller, after recording an event=4 with status 503.
        Assert.Throws<HavocException>(() => Hooks.PriteriaBeginMethod<object, HttpClient, HttpRequestMessage, CancellationToken>(client, Stub.FaultyMethod, ref request, ref token));
        Exit(Stub.ProcessRequest, null, hosting);
        Enter(Stub.DisposeContext, null, hosting);

        Assert.Contains(Stub.Events(), e => e.StartsWith("SendToNDCCore") && e.Contains("GetAsync") && e.Contains("event=4") && e.Contains("status=503"));
        // The method has no other await, and this one completes at once.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Answers every request with one status and keeps the propagation header it carried.
    /// </summary>
    private class Recorder : HttpMessageHandler
    {
        /// <summary>
        /// This status is sent for every request.
        /// </summary>
        private readonly HttpStatusCode _status;
        /// <summary>
        /// The header is null when the request carried none.
        /// </summary>
        public string Header;

        public Recorder(HttpStatusCode status)
        {
            _status = status;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Several header values are joined with commas, so one header arrives as its single
            // value.
            Header = request.Headers.TryGetValues("QualatraNDFPInstance", out var values) ? string.Join(",", values) : null;
            return Task.FromResult(new HttpResponseMessage(_status));
        }
    }
}
