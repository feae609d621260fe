/*
 * Runs an inbound request and its callouts through the 32-bit entry hook and checks the flow
 * events it produces. The first call with the hosting context opens a flow whose id is then read
 * from thread-local data. The calls that follow report within that flow, and the last call with
 * the same context is expected to end it. A call made with no flow records nothing.
 */
using System.Linq;
using System.Net.Http;
using ILRewriteProfilerHelper;
using Microsoft.AspNetCore.Http;
using Xunit;

public class Entry32Tests
{
    /// <summary>
    /// Only the function id and the first two arguments vary; the other hook arguments are fixed.
    /// </summary>
    private static void Enter32(int finfo, object args0, object args1)
    {
        ILRewriteProfilerHelper.ProfilerHelper.MgdEnteredFunction32(0, finfo, 1000, args0, args1, null, null, null);
    }

    [Fact]
    public void InboundRequestAndHttpClientCalloutThroughThe32BitHook()
    {
        // RESP_CAPTURE is set to 1 for this run, with the CaptureHeaders report checked near the
        // end.
        Stub.Reset(("RESP_CAPTURE", "1"));
        var context = new DefaultHttpContext();
        context.Request.Path = "/checkout";
        var hosting = new HostingContext(context);
        var request = new HttpRequestMessage(HttpMethod.Post, "http://pay.local:9000/charge");

        Enter32(40, null, hosting);
        // The flow id is read right after the flow opens; each later report checked below must
        // carry it.
        long flowId = (long)HelperThreadLocal.getTlsData();
        Enter32(42, new HttpClient(), request);
        var cache = new Microsoft.Extensions.Caching.Distributed.MemoryDistributedCache(Microsoft.Extensions.Options.Options.Create(new Microsoft.Extensions.Caching.Memory.MemoryDistributedCacheOptions()));
        Enter32(30, cache, "cart:7");
        // Status and header are set before the closing call, so that call finds them on the
        // response.
        context.Response.StatusCode = 202;
        context.Response.Headers["X-Served-By"] = "a";
        Enter32(41, null, hosting);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith($"startFP flow={flowId}") && e.Contains("url=/checkout|"));
        Assert.Contains(events, e => e.StartsWith($"SendToNDCCore flow={flowId} method=Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync event=0 url=/checkout "));
        // The header value injected into the outgoing request must equal the one the hook
        // reported.
        Assert.Equal(events.Single(e => e.StartsWith("getCallOutInfoHeader")).Split("header=")[1], request.Headers.GetValues("QualatraNDFPInstance").Single());
        Assert.Contains(events, e => e.StartsWith($"getCallOutInfoHeader flow={flowId} backend=http|pay.local|9000|http://pay.local:9000/charge"));
        Assert.Contains(events, e => e.StartsWith($"SendToNDCCore flow={flowId} method=System.Net.Http.HttpClient.SendAsync event=0") && e.Contains("status=200"));
        // string.GetHashCode is randomized per process on .NET Core, so the expected hash is
        // computed here, in the same process.
        Assert.Contains(events, e => e.StartsWith($"SendToNDCCore flow={flowId} method=Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString event=1") && e.Contains($"hash={"cart:7".GetHashCode()} "));
        Assert.Contains(events, e => e.StartsWith("CaptureHeaders") && e.Contains("type=resp status=202 headers=X-Served-By=a"));
        Assert.Contains(events, e => e.StartsWith($"endFP flow={flowId}") && e.Contains("status=202"));
        // The test frees the flow's thread-local data itself, using the id read earlier.
        ILRewriteProfilerHelper.Transport.NativeMethodsWrapper.freeTLSData((System.IntPtr)flowId);
    }

    [Fact]
    public void PlainMethodWithoutAFlowSendsNothing()
    {
        Stub.Reset();
        // With no flow started, even this call must produce no events at all.
        Enter32(43, null, null);

        Assert.Empty(Stub.Events());
    }
}
