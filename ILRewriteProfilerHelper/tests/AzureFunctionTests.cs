using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ILRewriteProfilerHelper.AzureFunctions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The worker and WebJobs host hand these objects in; the handlers read them by reflection only,
// and their types cannot be made outside those hosts, so the tests hand in objects of the same
// shape: FunctionContext, FunctionDefinition, FunctionParameter, the function instance and its
// descriptor, the invoker, and the trigger and function-name attributes.
public class AzureFunctionTests
{
    public class HttpTriggerAttribute : Attribute { }
    public class TimerTriggerAttribute : Attribute { }
    public class QueueTriggerAttribute : Attribute { }
    public class FunctionNameAttribute : Attribute
    {
        public FunctionNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>
    /// The "bindingAttribute" entry of Properties holds the trigger attribute, which is where the
    /// trigger is read from.
    /// </summary>
    public class Parameter { public IReadOnlyDictionary<string, object> Properties { get; set; } }
    public class Definition { public string Name { get; set; } public string EntryPoint { get; set; } public string Id { get; set; } public Parameter[] Parameters { get; set; } }
    public class Binding { public IReadOnlyDictionary<string, object> BindingData { get; set; } = new Dictionary<string, object>(); }
    public class WorkerContext { public Definition FunctionDefinition { get; set; } public string InvocationId { get; set; } public Binding BindingContext { get; set; } = new Binding(); }
    public class Descriptor { public string FullName { get; set; } }
    public class Instance { public Guid Id { get; set; } public Descriptor FunctionDescriptor { get; set; } public IServiceProvider InstanceServices { get; set; } }
    /// <summary>
    /// The field name _method is part of the shape the handler reads; it points at
    /// Functions.Checkout, so the invoker path can find that method's attributes.
    /// </summary>
    public class Invoker { public System.Reflection.MethodInfo _method = typeof(Functions).GetMethod(nameof(Functions.Checkout)); }

    public static class Functions
    {
        [FunctionName("checkout")]
        public static void Checkout([HttpTrigger] HttpRequest request) { }
    }

    /// <summary>
    /// A null trigger gives a definition with no parameters, which is the missing-binding case.
    /// </summary>
    private static WorkerContext Worker(string name, Attribute trigger)
    {
        var parameters = trigger == null ? new Parameter[0] : new[] { new Parameter { Properties = new Dictionary<string, object> { ["bindingAttribute"] = trigger } } };
        return new WorkerContext { InvocationId = "inv-" + name, FunctionDefinition = new Definition { Name = name, EntryPoint = "Shop." + name, Id = "id-" + name, Parameters = parameters } };
    }

    private static HttpContext Http(string path, int status)
    {
        var context = new DefaultHttpContext();
        context.Request.Scheme = "https";
        context.Request.Host = new HostString("fn.local");
        context.Request.Path = path;
        context.Request.QueryString = new QueryString("?q=1");
        context.Request.Method = "POST";
        context.Response.StatusCode = status;
        return context;
    }

    /// <summary>
    /// The data is read between the entry and the exit hooks. The task is only completed after the
    /// exit, so the exit sees a pending task and its end-of-call reports happen on SetResult.
    /// </summary>
    private static async Task<(string Flow, AzureFunctionContextData Data)> Invoke(long finfo, object args0, object args1, object args2)
    {
        var completion = new TaskCompletionSource<object>();
        var entry = Stub.Enter(finfo, args0, args1, args2);
        AzureFunctionContextData data = AzureContextStore.Get();
        string flow = Stub.Events().Last(e => e.StartsWith("startFP")).Split(' ')[1];
        Stub.Exit(finfo, args0, args1, completion.Task, entry);
        completion.SetResult(null);
        await completion.Task;
        return (flow, data);
    }

    [Fact]
    public async Task IsolatedWorkerInvocationsStartAndEndTheirFlows()
    {
        var application = new object();
        WorkerContext context = Worker("Refund", new HttpTriggerAttribute());
        Stub.Reset();

        // The HTTP middleware runs inside the invocation, in its async flow.
        var completion = new TaskCompletionSource<object>();
        // Function 80 is entered by hand rather than through Invoke, so that the HTTP invocation
        // 81 runs nested inside it before it exits.
        var entry = Stub.Enter(80, application, context);
        string flow = Stub.Events().Last(e => e.StartsWith("startFP")).Split(' ')[1];
        var (httpFlow, httpData) = await Invoke(81, application, context, Http("/api/refund", 202));
        Stub.Exit(80, application, context, completion.Task, entry);
        completion.SetResult(null);
        await completion.Task;
        // A second worker invocation runs after the first has ended. It has to get its own flow,
        // and the data store has to hold this invocation's context, not Refund's.
        var (otherFlow, data) = await Invoke(80, application, Worker("Checkout", new HttpTriggerAttribute()), null);

        var events = Stub.Events();
        Assert.Equal("inv-Checkout", data.InvocationId);
        Assert.Equal("http", data.Trigger);
        // The flow's url is the definition's Name, here Refund, and it has no parent flow, shown
        // as fp=(null).
        Assert.Contains(events, e => e.StartsWith($"startFP {flow} fp=(null) url=Refund "));
        Assert.Contains(events, e => e.StartsWith($"SendToNDC {otherFlow}") && e.Contains("backend=Checkout "));
        Assert.Contains(events, e => e.StartsWith($"endFP {otherFlow}"));
        Assert.Equal("https://fn.local/api/refund?q=1", httpData.Url);
        Assert.Equal("Shop.Refund", httpData.EntryPoint);
        Assert.Contains(events, e => e.StartsWith($"SendToNDC {httpFlow}") && e.Contains("url=https://fn.local/api/refund?q=1 "));
        Assert.Contains(events, e => e.StartsWith($"freeTLSData {httpFlow} known=1"));
        Assert.Contains(events, e => e.StartsWith($"freeTLSData {otherFlow} known=1"));
    }

    [Fact]
    public async Task InProcessInvocationsStartAndEndTheirFlows()
    {
        // The in-process path finds the HTTP request through the IHttpContextAccessor in the
        // instance's services, not through an argument.
        var services = new ServiceCollection().AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = Http("/api/checkout", 200) }).BuildServiceProvider();
        var instance = new Instance { Id = Guid.NewGuid(), InstanceServices = services, FunctionDescriptor = new Descriptor { FullName = "AzureFunctionTests+Functions.Checkout" } };
        var request = new HttpRequestMessage(HttpMethod.Get, "https://fn.local/api/orders/7");
        Stub.Reset();

        // The flow is named "checkout", the FunctionName attribute value. That attribute is on the
        // method whose full name is given by the descriptor.
        var (flow, _) = await Invoke(82, new object(), instance, null);
        // The invoker path gets its URL from the HttpRequestMessage in the argument array. Its
        // function name is the declaring type's full name, joined to the method name of _method.
        var (invokerFlow, data) = await Invoke(83, new Invoker(), null, new object[] { request });

        var events = Stub.Events();
        Assert.Contains(events, e => e.StartsWith($"startFP {flow} fp=(null) url=checkout "));
        Assert.Contains(events, e => e.StartsWith($"SendToNDC {flow}") && e.Contains("url=https://fn.local/api/checkout?q=1 "));
        Assert.Equal("AzureFunctionTests+Functions.Checkout", data.FunctionName);
        Assert.Equal("http", data.Trigger);
        Assert.Contains(events, e => e.StartsWith($"SendToNDC {invokerFlow}") && e.Contains("url=https://fn.local/api/orders/7 "));
        Assert.Contains(events, e => e.StartsWith($"endFP {invokerFlow}"));
    }

    [Fact]
    public void TriggerRulesForAMissingBindingAndATimer()
    {
        // With no parameters there is no binding attribute, so TriggerType stays null.
        Assert.Null(AzureIsolatedFullDetailsHandler.Extract(Worker("Nightly", null)).TriggerType);
        var timer = AzureIsolatedFullDetailsHandler.Extract(Worker("Nightly", new TimerTriggerAttribute()));
        Assert.Equal("timer", timer.Trigger);
        Assert.False(timer.IsWebTrigger);
        Assert.Equal("pubsub", AzureIsolatedFullDetailsHandler.Extract(Worker("Restock", new QueueTriggerAttribute())).Trigger);
        // Extract(null) still returns an object; only its fields are empty.
        Assert.Null(AzureIsolatedFullDetailsHandler.Extract(null).FunctionName);
    }
}
