// The start of the agent: a small ASP.NET Core app run with the helper as the native profiler
// would run it. The profiler rewrites HostingApplication.ProcessRequestAsync / DisposeContext,
// HttpClient.SendAsync (CallTarget form) and the plain method Inventory.Reserve so that they call
// the helper's hooks; here a middleware and two wrappers make those calls where the rewritten IL
// would. The native side is the stand-in in stubs/ILRewriteProfiler, which records every report.
//
//   dotnet run --project ILRewriteProfilerHelper/example [port]
using System.Runtime.InteropServices;
using ILRewriteProfilerHelper;
using Hooks = ILRewriteProfilerHelper.ProfilerHelper;

string events = Environment.GetEnvironmentVariable("ILREWRITE_STUB_EVENTS") ?? Path.Combine(Path.GetTempPath(), $"ilrewrite-events-{Environment.ProcessId}.txt");
// The native side reads its settings from the process environment, so they are set there before
// the first hook; values given from outside are kept.
Host.SetNative("ILREWRITE_STUB_METHODS", Path.Combine(AppContext.BaseDirectory, "methods.tsv"));
Host.SetNative("ILREWRITE_STUB_EVENTS", events);
Host.SetNative("ILREWRITE_STUB_REQ_CAPTURE", "1");
Host.SetNative("ILREWRITE_STUB_RESP_CAPTURE", "1");
Host.SetNative("ILREWRITE_STUB_CORRELATION_HEADER", "X-Correlation-Id");

int port = args.Length > 0 ? int.Parse(args[0]) : 5057;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

// HostingApplication.ProcessRequestAsync(context) returns its Task to the server, which awaits it
// and then calls DisposeContext(context, exception).
app.Use(async (context, next) =>
{
    var hostingContext = new HostingContext(context);
    long start = Host.Now();
    string backendName = null, query = null;
    long sequence = 0;
    Task processing;
    try
    {
        Hooks.MgdEnteredFunction64(0, Host.ProcessRequestAsync, start, app, hostingContext, null, null, null, ref backendName, ref query, ref sequence);
        processing = next(context);
    }
    catch (Exception e)
    {
        processing = Task.FromException(e);
    }
    Hooks.MgdExitedFunction64(0, Host.ProcessRequestAsync, start, app, hostingContext, null, null, null, backendName, processing, query, sequence);
    try
    {
        await processing;
    }
    catch (HavocException)
    {
        // The agent cut the request short: the server answers that it is unavailable.
        context.Response.StatusCode = 503;
    }
    long disposeStart = Host.Now();
    Hooks.MgdEnteredFunction64(0, Host.DisposeContext, disposeStart, app, hostingContext, null, null, null, ref backendName, ref query, ref sequence);
    Hooks.MgdExitedFunction64(0, Host.DisposeContext, disposeStart, app, hostingContext, null, null, null, backendName, null, query, sequence);
});

app.MapGet("/orders", (HttpRequest request) => "orders" + request.QueryString);
app.MapGet("/call", async () =>
{
    HttpResponseMessage response = await Host.SendAsync(client, new HttpRequestMessage(HttpMethod.Get, "/backend"));
    return $"backend answered {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}";
});
app.MapGet("/backend", (HttpRequest request) => "received QualatraNDFPInstance=" + request.Headers["QualatraNDFPInstance"]);
app.MapGet("/reserve", () => Inventory.Reserve("sku-1"));

await app.StartAsync();
foreach (string path in new[] { "/orders", "/orders?id=7", "/call", "/reserve" })
{
    var request = new HttpRequestMessage(HttpMethod.Get, path);
    request.Headers.Add("X-Correlation-Id", "corr-" + path.Length);
    HttpResponseMessage response = await client.SendAsync(request);
    Console.WriteLine($"GET {path} -> {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
}
string serverless = Environment.GetEnvironmentVariable("QUALATRA_APP_AGENT_SERVERLESS_MODE");
if (!string.IsNullOrEmpty(serverless) && serverless != "0")
{
    // In serverless mode the agent batches its records and sends them with its heartbeat, which
    // goes out 120 s after the transport starts.
    Console.WriteLine("serverless mode: waiting for the agent's heartbeat to send the records");
    await Task.Delay(TimeSpan.FromSeconds(125));
}
await app.StopAsync();
Console.WriteLine("--- events recorded by the native stand-in (" + events + ") ---");
Console.Write(File.ReadAllText(events));

/// <summary>
/// What HostingApplication.ProcessRequestAsync receives: the request's HttpContext and the
/// timestamp the server took when the request arrived.
/// </summary>
class HostingContext
{
    public HostingContext(HttpContext httpContext)
    {
        HttpContext = httpContext;
        StartTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    public HttpContext HttpContext { get; }
    public long StartTimestamp { get; }
}

static class Inventory
{
    // The rewritten body of a plain method: entry hook, original body, exit hook.
    public static string Reserve(string sku)
    {
        long start = Host.Now();
        string backendName = null, query = null;
        long sequence = 0;
        Hooks.MgdEnteredFunction64(0, Host.Reserve, start, null, sku, null, null, null, ref backendName, ref query, ref sequence);
        string result = "reserved " + sku;
        Hooks.MgdExitedFunction64(0, Host.Reserve, start, null, sku, null, null, null, backendName, result, query, sequence);
        return result;
    }
}

static class Host
{
    // Function ids of the rewritten methods, as in methods.tsv.
    public const long ProcessRequestAsync = 1, DisposeContext = 2, HttpClientSendAsync = 3, Reserve = 4;

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int setenv(string name, string value, int overwrite);

    public static void SetNative(string name, string value)
    {
        setenv(name, value, 0);
    }

    // Microseconds since 1970, the clock the hooks measure with.
    public static long Now()
    {
        return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).Ticks / 10;
    }

    // The CallTarget rewrite of HttpClient.SendAsync(request, cancellationToken).
    public static Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request)
    {
        CancellationToken cancellationToken = CancellationToken.None;
        CallTargetState state = Hooks.PriteriaBeginMethod<HttpClient, HttpClient, HttpRequestMessage, CancellationToken>(client, HttpClientSendAsync, ref request, ref cancellationToken);
        Task<HttpResponseMessage> result = client.SendAsync(request, cancellationToken);
        return Hooks.PriteriaEndMethod<HttpClient, HttpClient, Task<HttpResponseMessage>>(client, result, null, in state).GetReturnValue();
    }
}
