/*
 * Checks how the backend-name readers build names from HTTP requests, and checks that the
 * propagation header is written once per request, not added to. Level 0 gives
 * "scheme|host|port|url", with NA for a port left at its default. Other levels give a URL that is
 * cut short or kept whole.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;
using Hooks = ILRewriteProfilerHelper.ProfilerHelper;

public class BackendNameRuleTests
{
    [Fact]
    public void HttpClientNamesAbsoluteAndRelativeUris()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "https://api.example.com/v1/items/5");
        Assert.Equal("https|api.example.com|NA|https://api.example.com/v1/items/5", Hooks.getBackendNameForHttpClient(null, request, 0));
        Assert.Equal("https://api.example.com/v1/", Hooks.getBackendNameForHttpClient(null, request, 2));
        // At level 9 the whole URL is kept, while level 2 cut it after the first path segment.
        Assert.Equal("https://api.example.com/v1/items/5", Hooks.getBackendNameForHttpClient(null, request, 9));

        var relative = new HttpRequestMessage(HttpMethod.Get, new Uri("/x/y", UriKind.Relative));
        var client = new HttpClient { BaseAddress = new Uri("http://svc.local:8080") };
        // A relative URI is resolved against the client's BaseAddress. The explicit port 8080 then
        // appears in both the port field and the URL.
        Assert.Equal("http|svc.local|8080|http://svc.local:8080/x/y", Hooks.getBackendNameForHttpClient(client, relative, 0));
        // When there is no BaseAddress or no request URI, every field is NA.
        Assert.Equal("http|NA|NA|NA", Hooks.getBackendNameForHttpClient(new HttpClient(), relative, 0));
        Assert.Equal("http|NA|NA|NA", Hooks.getBackendNameForHttpClient(client, new HttpRequestMessage(), 0));
    }

    [Fact]
    public void HandlerNamesFromTheRequestAlone()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "http://svc.local:8080/a/b/c");
        // The handler reader writes NA in the port field even for port 8080. At levels above 0 its
        // URLs drop the port.
        Assert.Equal("http|svc.local|NA|http://svc.local:8080/a/b/c", Hooks.getBackendNameForHttpClientHandler(request, 0));
        Assert.Equal("http://svc.local/a/", Hooks.getBackendNameForHttpClientHandler(request, 2));
        Assert.Equal("http://svc.local/a/b/c", Hooks.getBackendNameForHttpClientHandler(request, 7));
        Assert.Equal("http|NA|NA|NA", Hooks.getBackendNameForHttpClientHandler(new HttpRequestMessage(), 0));
    }

    [Fact]
    public void PropagationHeaderLinesBecomeRequestHeaders()
    {
        Stub.Reset();
        HostingContext hosting = Stub.StartFlow();
        IntPtr flow = ILRewriteProfilerHelper.HelperThreadLocal.getTlsData();
        var request = new HttpRequestMessage(HttpMethod.Get, "http://x.local/");
        request.Headers.Add("QualatraNDFPInstance", "old");

        Hooks.getpropogationheader(request, flow);
        Hooks.getpropogationheader(request, flow);

        // After two calls there is still exactly one value. It replaces "old" and is the flow
        // handle followed by "-1".
        Assert.Equal(flow + "-1", request.Headers.GetValues("QualatraNDFPInstance").Single());
        Stub.EndFlow(hosting);
    }
}
