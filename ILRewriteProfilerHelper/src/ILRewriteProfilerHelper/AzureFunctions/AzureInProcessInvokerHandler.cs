/*
 * Gathers per-invocation details when an in-process function invoker runs, and attaches the
 * response status when its task completes. HandleEntry reuses or creates the context held in
 * AzureContextStore, fills it from the invoker object and from the invocation's argument array,
 * marks the first handled call in the process as a cold start, and stores it back. HandleExit
 * takes the invocation's task afterwards; its continuation reads the stored context, sets
 * StatusCode from the task result and clears the store. Failures inside the reflection steps are
 * caught and printed to the console rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using System.Threading.Tasks;

namespace ILRewriteProfilerHelper.AzureFunctions
{
     public static class AzureInProcessInvokerHandler
    {
        /// <summary>
        /// Process-wide: starts true, is copied into IsColdStart by the first HandleEntry that
        /// reaches that step, then stays false.
        /// </summary>
        private static bool _coldStart = true;

        public static void HandleEntry(string methodName, object arg0, object arg1, object arg2)
        {
            // Only method names starting with this prefix are handled; any other hooked method
            // returns at once without touching the store.
            if (!methodName.StartsWith("Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker"))
                return;

            try
            {
                // Reusing an existing context keeps values already stored earlier in the same
                // async flow; otherwise a fresh object is filled.
                var data = AzureContextStore.Get() ?? new AzureFunctionContextData();

                ExtractFromInvoker(arg0, data);

                // arg2 holds the invocation's arguments; each is tried both as an ExecutionContext
                // and as an HTTP request, and each extractor ignores types it does not recognize.
                // An ExecutionContext argument overwrites the FunctionName that ExtractFromInvoker
                // derived.
                if (arg2 is object[] parameters)
                {
                    foreach (var param in parameters)
                    {
                        ExtractExecutionContext(param, data);
                        ExtractHttpFromArg(param, data);
                    }
                }

                 data.IsColdStart = _coldStart;
                _coldStart = false;

                // The store holds this reference, so a HandleExit continuation created in the same
                // flow gets this same object from Get and updates it.
                AzureContextStore.Set(data);
            }
            catch (Exception ex)
            {
                Console.WriteLine("AzureInProcessInvokerHandler ERROR: " + ex);
            }
        }


        /// <summary>
        /// Finds the target method inside the invoker via FindMethodInfo, records it as
        /// "DeclaringType.FullName.MethodName", and takes the trigger kind from the first parameter
        /// carrying an attribute whose type name contains "Trigger".
        /// </summary>
        private static void ExtractFromInvoker(object invoker, AzureFunctionContextData data)
        {
            if (invoker == null) return;

            try
            {
                var methodInfo = FindMethodInfo(invoker);

                if (methodInfo == null)
                {
                    Console.WriteLine("MethodInfo NOT found.");
                    return;
                }

                data.FunctionName = methodInfo.DeclaringType.FullName + "." + methodInfo.Name;

                Console.WriteLine("Resolved Function: " + data.FunctionName);

                var paramWithTrigger = methodInfo.GetParameters()
                    .FirstOrDefault(p => p.GetCustomAttributes().Any(a => a.GetType().Name.Contains("Trigger")));

                var triggerAttr = paramWithTrigger?
                    .GetCustomAttributes()
                    .FirstOrDefault(a => a.GetType().Name.Contains("Trigger"));

                string raw = triggerAttr?.GetType().Name;

                // Example: HttpTriggerAttribute gives TriggerType "Http" and Trigger "http";
                // TimerTriggerAttribute gives "Timer" and "timer". With no such parameter both
                // become null.
                data.TriggerType = raw?.Replace("TriggerAttribute", "");
                data.Trigger = data.TriggerType?.ToLower();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ExtractFromInvoker ERROR: " + ex);
            }
        }

        /// <summary>
        /// Fills HTTP fields from an argument that is either an HttpRequestMessage or, matched by
        /// runtime type name, an ASP.NET Core request read through reflection; any other argument
        /// leaves data unchanged.
        /// </summary>
        private static void ExtractHttpFromArg(object arg, AzureFunctionContextData data)
        {
            if (arg == null) return;

            // 1. Support HttpRequestMessage (TRIGGER HTTP)
            if (arg is HttpRequestMessage req)
            {
                data.HttpMethod = req.Method.Method;
                // A null RequestUri makes Url and RequestPath null while HttpMethod is still set.
                data.Url = req.RequestUri?.ToString();
                data.RequestPath = req.RequestUri?.AbsolutePath;
                return;
            }

            // 2. Support ASP.NET request (HTTP trigger w/ ASP.NET model)
            var type = arg.GetType().FullName;
            if (type == "Microsoft.AspNetCore.Http.DefaultHttpRequest" ||
                type == "Microsoft.AspNetCore.Http.HttpRequest")
            {
                string scheme = arg.GetType().GetProperty("Scheme")?.GetValue(arg)?.ToString();
                string host = arg.GetType().GetProperty("Host")?.GetValue(arg)?.ToString();
                string path = arg.GetType().GetProperty("Path")?.GetValue(arg)?.ToString();
                string query = arg.GetType().GetProperty("QueryString")?.GetValue(arg)?.ToString();
                string method = arg.GetType().GetProperty("Method")?.GetValue(arg)?.ToString();

                data.HttpMethod = method;
                data.RequestPath = path;
                data.Url = $"{scheme}://{host}{path}{query}";
                return;
            }

        }

         /// <summary>
         /// Does not block the caller; the continuation runs when the task completes, and
         /// ExecuteSynchronously lets it run on the completing thread where possible.
         /// </summary>
         public static void HandleExit(Task task)
        {
            if (task == null)
                return;

            task.ContinueWith(t =>
            {
                try
                {
                    // A faulted task, a null result or an empty store ends the continuation
                    // without clearing the store.
                    if (t.IsFaulted)
                        return;

                    var result = GetTaskResult(t);
                    if (result == null)
                        return;

                    var ctx = AzureContextStore.Get();
                    if (ctx == null)
                        return;

                    // --- Exit StatusCode (generic) ---
                    var statusProp = result.GetType().GetProperty("StatusCode");
                    if (statusProp != null)
                    {
                        var val = statusProp.GetValue(result);
                        if (val != null)
                            ctx.StatusCode = (int)val;
                    }

                   
                    // Reached only after a result and a context were both found.
                    AzureContextStore.Clear();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("HandleExit ERROR: " + ex);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }


        /// <summary>
        /// Reads Result by reflection because the static type is the non-generic Task; a runtime
        /// type without a Result property gives null.
        /// </summary>
        private static object GetTaskResult(Task task)
        {
            if (task.IsFaulted)
                 return null;

            var prop = task.GetType().GetProperty("Result");
            return prop?.GetValue(task);
        }

        /// <summary>
        /// Returns the first non-null MethodInfo found in three widening passes: instance fields
        /// typed as MethodInfo, then such properties, then MethodInfo-typed fields one level down
        /// inside each field's current value. Returns null when none of these holds one.
        /// </summary>
        private static MethodInfo FindMethodInfo(object obj)
        {
            if (obj == null) return null;

            var type = obj.GetType();

            // Pass 1: direct fields
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(MethodInfo).IsAssignableFrom(f.FieldType))
                {
                    var mi = f.GetValue(obj) as MethodInfo;
                    if (mi != null) return mi;
                }
            }

            // Pass 2: properties
            foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(MethodInfo).IsAssignableFrom(p.PropertyType))
                {
                    var mi = p.GetValue(obj) as MethodInfo;
                    if (mi != null) return mi;
                }
            }

            // Pass 3: irmãos com MethodInfo dentro
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Every field's value is inspected regardless of its declared type; null values
                // are skipped.
                var child = f.GetValue(obj);
                if (child == null) continue;

                foreach (var cf in child.GetType().GetFields(BindingFlags.Instance |
                                                             BindingFlags.Public |
                                                             BindingFlags.NonPublic))
                {
                    if (typeof(MethodInfo).IsAssignableFrom(cf.FieldType))
                    {
                        var mi = cf.GetValue(child) as MethodInfo;
                        if (mi != null) return mi;
                    }
                }
            }

            return null;
        }

       /// <summary>
       /// Copies FunctionName, FunctionDirectory and InvocationId only from an argument whose
       /// runtime type is exactly Microsoft.Azure.WebJobs.ExecutionContext.
       /// </summary>
       private static void ExtractExecutionContext(object arg, AzureFunctionContextData data)
        {
            if (arg == null || data == null) return;

            try
            {
                var type = arg.GetType();

                // Look for properties FunctionName, FunctionDirectory, InvocationId
                if(type.FullName != "Microsoft.Azure.WebJobs.ExecutionContext")
                    return;


                var pFunctionName = type.GetProperty("FunctionName");
                var pDirectory = type.GetProperty("FunctionDirectory");
                var pInvocationId = type.GetProperty("InvocationId");

                // Preenchimento dos campos
                data.FunctionName = pFunctionName?.GetValue(arg)?.ToString();
                data.FunctionDirectory = pDirectory?.GetValue(arg)?.ToString();
                data.InvocationId = pInvocationId?.GetValue(arg)?.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ExtractExecutionContext ERROR: " + ex);
            }
        }
    }
}
