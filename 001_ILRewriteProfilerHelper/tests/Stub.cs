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
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int setenv(string name, string value, int overwrite);

    // Function ids of the table; names as the profiler reports them.
    public const long ProcessRequest = 1, DisposeContext = 2, HttpClientSendAsync = 3, FaultyMethod = 4, PlainMethod = 5,
        HandlerSendAsync = 6, FaultyProcessRequest = 7;

    private static readonly string[] Table =
    {
        "1\t35\tMicrosoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync(Microsoft.AspNetCore.Hosting.HostingApplication+Context)",
        "2\t4\tMicrosoft.AspNetCore.Hosting.HostingApplication.DisposeContext(Microsoft.AspNetCore.Hosting.HostingApplication+Context,System.Exception)",
        "3\t3\tSystem.Net.Http.HttpClient.SendAsync(System.Net.Http.HttpRequestMessage,System.Threading.CancellationToken)",
        "4\t3\tSystem.Net.Http.HttpClient.GetAsync(System.String)\t1",
        "5\t0\tTests.Plain.Work()",
        "6\t3\tSystem.Net.Http.SocketsHttpHandler.SendAsync(System.Net.Http.HttpRequestMessage,System.Threading.CancellationToken)",
        "7\t35\tMicrosoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync(Microsoft.AspNetCore.Hosting.HostingApplication+Context)\t1",
    };

    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "ilrewrite-tests-" + Environment.ProcessId);
    private static int s_count;

    static Stub()
    {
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
        string events = Path.Combine(Folder, "events-" + (++s_count) + ".txt");
        setenv("ILREWRITE_STUB_EVENTS", events, 1);
        foreach (string name in new[] { "REQ_CAPTURE", "RESP_CAPTURE", "CORRELATION_HEADER", "DATA_TRANSFER", "STACKTRACE" })
        {
            setenv("ILREWRITE_STUB_" + name, "", 1);
        }
        foreach (var (name, value) in settings)
        {
            setenv("ILREWRITE_STUB_" + name, value, 1);
        }
    }

    public static List<string> Events()
    {
        string events = Path.Combine(Folder, "events-" + s_count + ".txt");
        return File.Exists(events) ? File.ReadAllLines(events).ToList() : new List<string>();
    }

    public static long Now()
    {
        return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).Ticks / 10;
    }
}
