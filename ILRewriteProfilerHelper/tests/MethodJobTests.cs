/*
 * Drives the helper's entry and exit hooks for method ids from the Stub table and checks the lines
 * they write to the events file. The methods covered are HttpWebRequest calls, logging and
 * exception-handling methods, thread-pool work items, methods that start their own flow, and
 * socket initialization. Each test first calls Stub.Reset, so events go to a new file and no
 * earlier flow is current. Most tests then wrap the hooked calls in StartFlow and EndFlow. Flow
 * ids are read from HelperThreadLocal.getTlsData while the flow is current, so later event lines
 * can be matched against them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ILRewriteProfilerHelper;
using Xunit;

public class MethodJobTests
{
    [Fact]
    public void HttpWebRequestCallsCarryThePropagationHeaderAndReportTheirStatus()
    {
        // Starts the one-shot loopback server before the request is built, since the URL needs the
        // port it was given.
        var (port, server, headers) = Stub.ServeOnce(204);
        // Reset comes after ServeOnce, which touches no events, and before StartFlow, so the
        // flow's startFP lands in the new events file.
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
#pragma warning disable SYSLIB0014
        // WebRequest.Create is obsolete in current .NET, and the warning is turned off only around
        // this call.
        var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/inventory/items");
#pragma warning restore SYSLIB0014

        // Id 20 is HttpWebRequest.GetResponse(). The entry hook runs before the real call, so the
        // propagation header is already on the request when it goes out.
        var entry = Stub.Enter(20, request);
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
        // Passing the entry tuple hands the entry's backend name, query, sequence and start time
        // back to the exit hook.
        Stub.Exit(20, request, null, null, entry);
        // The server thread fills the header list, so it must finish before the list is read.
        server.Join();
        // The header name plus its colon is 21 characters, so Substring(21) keeps only the value
        // and Trim drops the space after the colon.
        string received = headers.Single(h => h.StartsWith("QualatraNDFPInstance:")).Substring(21).Trim();
        Stub.EndFlow(flow);

        var events = Stub.Events();
        // The header logged for sequence 1 must be byte-for-byte the value the server received.
        Assert.Equal(events.Single(e => e.StartsWith("getCallOutInfoHeader") && e.Contains(" seq=1 ")).Split("header=")[1], received);
        // The backend string is pipe-separated: scheme, host, NA, then host:port/path, followed by
        // a space that ends the field.
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("GetResponse") && e.Contains($"backend=http|127.0.0.1|NA|127.0.0.1:{port}/inventory/items "));
        Assert.Contains(events, e => e.StartsWith("SendToNDCHttp") && e.Contains("GetResponse") && e.Contains("status=200") && e.Contains("seq=1"));
    }

    [Fact]
    public void RequestStreamCallIsReportedUnderTheFlow()
    {
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
#pragma warning disable SYSLIB0014
        var request = (HttpWebRequest)WebRequest.Create("http://orders.local:8081/upload");
#pragma warning restore SYSLIB0014
        // No network call is made here; only the hooks for id 20's sibling, GetRequestStream (id
        // 21), run around a request that is never sent.
        var entry = Stub.Enter(21, request);
        Stub.Exit(21, request, null, null, entry);
        // A null request on entry must produce no second report, as the Assert.Single below
        // checks.
        Stub.Enter(21, null);
        Stub.EndFlow(flow);

        var events = Stub.Events();
        // The header the entry hook set on the request must be the one it logged.
        Assert.Equal(events.Single(e => e.StartsWith("getCallOutInfoHeader")).Split("header=")[1], request.Headers["QualatraNDFPInstance"]);
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("GetRequestStream") && e.Contains("backend=http|orders.local|NA|orders.local:8081/upload "));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("GetRequestStream") && e.Contains("event=1"));
        Assert.Single(events, e => e.StartsWith("SendToNDC ") && e.Contains("GetRequestStream"));
    }

    [Fact]
    public void LogsAndExceptionsAreReported()
    {
        // STACKTRACE=1 enables the sendStackTraceDetails events checked below.
        Stub.Reset(("STACKTRACE", "1"));
        HostingContext flow = Stub.StartFlow();
        Exception thrown;
        // The exception is really thrown so that it carries a stack trace naming this test method
        // as the thrower.
        try
        {
            throw new InvalidOperationException("payment declined", new TimeoutException("gateway"));
        }
        catch (Exception e)
        {
            thrown = e;
        }

        // Id 22 is Tests.Audit.Write with extra table fields. A string message gives a
        // dumpLogMessage line, but the non-string 42 on the next call does not, so exactly one
        // line is expected.
        Stub.Enter(22, "audit", "order 7 shipped");
        Stub.Enter(22, "audit", 42);
        Stub.Enter(23, null, "log4net message");
        // Only an exit is called for the NLog method, and it is still reported as event=1.
        Stub.Exit(24, null, "nlog message");
        Stub.Enter(25, null, thrown);
        // This exception was never thrown, so it has no stack. Only the thrown one yields stack
        // details, yet both HandleException calls are reported.
        Stub.Enter(25, null, new InvalidOperationException("never thrown"));
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Single(events, e => e.StartsWith("dumpLogMessage") && e.EndsWith("message=order 7 shipped"));
        Assert.Contains(events, e => e.StartsWith("SendToNDC ") && e.Contains("log4net.ILog.Error"));
        Assert.Contains(events, e => e.StartsWith("SendToNDCCore") && e.Contains("NLog.Logger.Error") && e.Contains("event=1"));
        string details = events.Single(e => e.StartsWith("sendStackTraceDetails") && e.Contains("payment declined"));
        // The test class has no namespace, so its bare name is the throwing class.
        Assert.Contains("class=System.InvalidOperationException throwingClass=MethodJobTests message=payment declined", details);
        Assert.Contains("cause=System.TimeoutException: gateway", details);
        Assert.Contains("throwingMethod=MethodJobTests.LogsAndExceptionsAreReported ", details);
        Assert.Equal(2, events.Count(e => e.StartsWith("SendToNDC ") && e.Contains("HandleException")));
    }

    [Fact]
    public void WorkItemCarriesItsFlowToTheThreadThatRunsIt()
    {
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
        // The flow id is read on this thread before the worker starts, since the worker's own TLS
        // begins empty.
        long flowId = (long)HelperThreadLocal.getTlsData();
        var workItem = new object();
        // Queuing (id 26) ties the work item object to the current flow.
        Stub.Enter(26, workItem);

        var worker = new Thread(() =>
        {
            // Executing the same object (id 27) on another thread makes that flow current there,
            // so the plain method below is reported under flowId.
            Stub.Enter(27, workItem);
            Stub.Enter(Stub.PlainMethod, null);
            Stub.Exit(27, workItem);
            Stub.Enter(27, workItem);
            // A null work item is only logged at level 0, with the argument index in the message.
            Stub.Enter(27, null);
        });
        worker.Start();
        worker.Join();
        Stub.EndFlow(flow);

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith($"SendToNDC flow={flowId} method=Tests.Plain.Work()"));
        // The plain method is entered once and never exited, so exactly one event names it.
        Assert.Single(events, e => e.Contains("Tests.Plain.Work()"));
        Assert.Contains(events, e => e.StartsWith("Log level=0") && e.Contains("AsyncOP ExecuteWorkItem- 0th argument passed null"));
    }

    [Fact]
    public void CustomMethodStartsAndEndsItsOwnFlow()
    {
        Stub.Reset();
        // Id 28 (Tests.Jobs.Nightly) starts a flow without StartFlow, and its id is read right
        // after.
        var entry = Stub.Enter(28, null);
        long flowId = (long)HelperThreadLocal.getTlsData();
        Stub.Enter(Stub.PlainMethod, null);
        Stub.Exit(Stub.PlainMethod, null);
        Stub.Exit(28, null, null, null, entry);

        var events = Stub.Events();
        // A flow started this way has no fp, takes the method name as its url and uses btStr as
        // its bt.
        Assert.Contains(events, e => e.StartsWith($"startFP flow={flowId} fp=(null) url=Tests.Jobs.Nightly() bt=btStr"));
        Assert.Contains(events, e => e.StartsWith($"SendToNDC flow={flowId} method=Tests.Plain.Work() event=0"));
        Assert.Contains(events, e => e.StartsWith($"SendToNDCCore flow={flowId} method=Tests.Plain.Work() event=1"));
        Assert.Contains(events, e => e.StartsWith($"SendToNDCCore flow={flowId} method=Tests.Jobs.Nightly() event=1"));
        // Exiting id 28 ends the flow, and the test expects endFP to be the last event.
        Assert.StartsWith($"endFP flow={flowId} method=Tests.Jobs.Nightly()", events.Last());
        // No freeTLSData is logged for this flow, so the test releases the flow id itself through
        // the native wrapper.
        ILRewriteProfilerHelper.Transport.NativeMethodsWrapper.freeTLSData((IntPtr)flowId);

        // A fault injected into the new flow is recorded on that flow and ends it.
        Stub.Reset();
        // Id 31 carries the trailing 1 in the table that the tests expect to raise HavocException
        // on entry.
        Assert.Throws<HavocException>(() => Stub.Enter(31, null));
        // The faulty entry still leaves its new flow as the current TLS data, so its id can be
        // read after the throw.
        long faultyFlow = (long)HelperThreadLocal.getTlsData();
        Assert.Contains(Stub.Events(), e => e.StartsWith($"SendToNDCCore flow={faultyFlow} method=Tests.Jobs.Weekly() event=4"));
        Assert.StartsWith($"endFP flow={faultyFlow} method=Tests.Jobs.Weekly()", Stub.Events().Last());
    }

    [Fact]
    public void WithoutAFlowOnlySocketInitializationLogsItsStack()
    {
        Stub.Reset();
        // No flow is current, so the plain method's entry and exit write nothing.
        Stub.Enter(Stub.PlainMethod, null);
        Stub.Exit(Stub.PlainMethod, null);
        // Socket initialization (id 29) logs its stack even without a flow, which makes it the
        // single event.
        Stub.Enter(29, null);

        var events = Stub.Events();
        Assert.Single(events);
        Assert.StartsWith("Log level=0", events[0]);
        Assert.Contains("StackTrace dumped:", events[0]);
    }

    [Fact]
    public void HelperDepthNeverGoesBelowZeroAndClearsTheFlowAtZero()
    {
        Stub.Reset();
        HostingContext flow = Stub.StartFlow();
        IntPtr flowId = HelperThreadLocal.getTlsData();
        // StartFlow leaves the helper depth at 1.
        Assert.Equal(1, (int)HelperThreadLocal.getHelperDepth());
        HelperThreadLocal.incrementHelperDepth("nested");
        HelperThreadLocal.reduceHelperDepth();
        // After a balanced increment and reduce, the depth is back to 1 and the flow id is
        // unchanged.
        Assert.Equal(flowId, ILRewriteProfilerHelper.Transport.NativeMethodsWrapper.getTlsData_Bridge());
        HelperThreadLocal.reduceHelperDepth();
        // The third reduce would take the depth to -1; it stays at 0, and reaching 0 clears the
        // native TLS data.
        HelperThreadLocal.reduceHelperDepth();
        Assert.Equal(0, (int)HelperThreadLocal.getHelperDepth());
        Assert.Equal(IntPtr.Zero, ILRewriteProfilerHelper.Transport.NativeMethodsWrapper.getTlsData_Bridge());

        // The inbound exit frees the flow only once the end flag is set and the depth is 0.
        Stub.Exit(Stub.ProcessRequest, null, flow);
        Assert.DoesNotContain(Stub.Events(), e => e.StartsWith("freeTLSData"));
        Stub.Enter(Stub.DisposeContext, null, flow);
        // The depth is 0 at this point, and it is raised again before the second inbound exit.
        // After that exit, freeTLSData is expected for the flow id captured at the start.
        HelperThreadLocal.incrementHelperDepth("again");
        Stub.Exit(Stub.ProcessRequest, null, flow);
        // IntPtr concatenates as its decimal value, which matches the flow= field of the event.
        Assert.Contains(Stub.Events(), e => e.StartsWith("freeTLSData flow=" + flowId + " known=1"));
    }
}
