/*
 * Exercises the profiler hook entry points directly: the begin hooks of every argument count and
 * the end hooks, exception logging, and the 64-bit entry hook on a request whose handling fails.
 * Each test clears the recorded events with Stub.Reset and opens a flow with Stub.StartFlow where
 * reports need one. It then closes the flow with Stub.EndFlow and matches the recorded event lines
 * by their leading tag and by fields such as event= and status=.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ILRewriteProfilerHelper;
using Microsoft.AspNetCore.Http;
using Xunit;
using Hooks = ILRewriteProfilerHelper.ProfilerHelper;

public class CallTargetTests
{
    [Fact]
    public void EveryBeginArityReportsTheEntryAndEndReportsTheExit()
    {
        Stub.Reset();
        HostingContext hosting = Stub.StartFlow();
        object target = new object();
        // Each begin overload below takes one more ref argument than the last, from none up to
        // nine, so these nine locals cover every arity; the final overload takes its arguments as
        // an object array instead.
        int a = 1, b = 2, c = 3, d = 4, e = 5, f = 6, g = 7, h = 8, i = 9;
        var states = new[]
        {
            Hooks.PriteriaBeginMethod<object, object>(target, Stub.PlainMethod),
            Hooks.PriteriaBeginMethod<object, object, int>(target, Stub.PlainMethod, ref a),
            Hooks.PriteriaBeginMethod<object, object, int, int>(target, Stub.PlainMethod, ref a, ref b),
            Hooks.PriteriaBeginMethod<object, object, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c),
            Hooks.PriteriaBeginMethod<object, object, int, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c, ref d),
            Hooks.PriteriaBeginMethod<object, object, int, int, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c, ref d, ref e),
            Hooks.PriteriaBeginMethod<object, object, int, int, int, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c, ref d, ref e, ref f),
            Hooks.PriteriaBeginMethod<object, object, int, int, int, int, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c, ref d, ref e, ref f, ref g),
            Hooks.PriteriaBeginMethod<object, object, int, int, int, int, int, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c, ref d, ref e, ref f, ref g, ref h),
            Hooks.PriteriaBeginMethod<object, object, int, int, int, int, int, int, int, int, int>(target, Stub.PlainMethod, ref a, ref b, ref c, ref d, ref e, ref f, ref g, ref h, ref i),
            Hooks.PriteriaBeginMethod<object, object>(target, Stub.PlainMethod, new object[] { 1, 2, 3, 4 }),
        };
        // Only the first three states are ended: one end without a return value and two with one,
        // so the exit count checked below is 3 against 11 entries.
        Hooks.PriteriaEndMethod<object, object>(target, null, in states[0]);
        string value = "result";
        // Assert.Same requires the end hook to hand back the very instance it was given; the Task
        // two lines down is likewise returned as is, not awaited or wrapped.
        Assert.Same(value, Hooks.PriteriaEndMethod<object, object, string>(target, value, null, in states[1]).GetReturnValue());
        Task<int> task = Task.FromResult(3);
        Assert.Same(task, Hooks.PriteriaEndMethod<object, object, Task<int>>(target, task, null, in states[2]).GetReturnValue());
        Stub.EndFlow(hosting);

        var events = Stub.Events();
        // The trailing space in "SendToNDC " keeps SendToNDCCore lines out of this count; all
        // eleven begin calls, the object-array one included, must report an entry.
        Assert.Equal(11, events.Count(x => x.StartsWith("SendToNDC ") && x.Contains("Tests.Plain.Work()") && x.Contains("event=0")));
        Assert.Equal(3, events.Count(x => x.StartsWith("SendToNDCCore") && x.Contains("Tests.Plain.Work()") && x.Contains("event=1")));
    }

    [Fact]
    public void ArgumentArrayNeedsFourElements()
    {
        // The object-array overload indexes into the array directly, so a one-element array
        // surfaces as IndexOutOfRangeException; the four-element array in the first test is
        // accepted.
        Assert.Throws<IndexOutOfRangeException>(() => Hooks.PriteriaBeginMethod<object, object>(new object(), Stub.PlainMethod, new object[] { 1 }));
    }

    [Fact]
    public void LogExceptionRethrowsOnlyHavocException()
    {
        Stub.Reset();
        // An ordinary exception is logged and swallowed, so this call returns normally.
        Hooks.PriteriaLogException<object, object>(new InvalidOperationException("app failure"));
        var havoc = new HavocException("fault");
        // The HavocException is logged like the first one and then rethrown as the same instance.
        Assert.Same(havoc, Assert.Throws<HavocException>(() => Hooks.PriteriaLogException<object, object>(havoc)));

        var events = Stub.Events();
        Assert.Contains(events, x => x.StartsWith("Log level=1") && x.Contains("Exception Message = app failure"));
        Assert.Contains(events, x => x.StartsWith("Log level=1") && x.Contains("HavocException Message = fault"));
    }

    [Fact]
    public void FaultyInboundRequestRecordsTheErrorEndsTheFlowAndThrows()
    {
        Stub.Reset();
        var hosting = new HostingContext(new DefaultHttpContext());
        string backendName = null, query = null;
        long sequence = 0;

        // The request delegate is made to fail; the hook is expected to record status 503 both in
        // the error report and in the flow end, to free the thread data as the very last event,
        // and only then to let the HavocException out.
        Assert.Throws<HavocException>(() => Hooks.MgdEnteredFunction64(0, Stub.FaultyProcessRequest, Stub.Now(), null, hosting, null, null, null, ref backendName, ref query, ref sequence));

        var events = Stub.Events();
        Assert.Contains(events, x => x.StartsWith("SendToNDCCore") && x.Contains("event=4") && x.Contains("status=503"));
        Assert.Contains(events, x => x.StartsWith("endFP") && x.Contains("status=503"));
        Assert.StartsWith("freeTLSData", events.Last());

        // A fault injected at the end of a request reaches the application too.
        HostingContext flow = Stub.StartFlow();
        Assert.Throws<HavocException>(() => Stub.Enter(8, null, flow));
    }
}
