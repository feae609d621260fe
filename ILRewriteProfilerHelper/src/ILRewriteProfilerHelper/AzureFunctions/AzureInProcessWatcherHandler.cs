/*
 * Builds a fresh AzureFunctionContextData from a host function-instance object passed as arg1,
 * using reflection only. Extract reads the invocation id, finds the target method by splitting
 * FunctionDescriptor.FullName and searching loaded assemblies, then derives the function name and
 * trigger kind from that method's attributes. For HTTP triggers it reads the current request
 * through an IHttpContextAccessor resolved from the instance's own service provider. The result
 * goes back to the caller and is not written to AzureContextStore, and the cold-start flag here is
 * independent of the invoker handler's.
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

namespace ILRewriteProfilerHelper.AzureFunctions
{
     public static class AzureInProcessWatcherHandler
    {
        
         /// <summary>
         /// The first Extract that reaches the cold-start step gets true; later ones get false.
         /// </summary>
         private static bool _coldStart = true;

public static AzureFunctionContextData Extract(object arg0, object arg1, object arg2, object arg3, object arg4)
{
    // Always returned, never null; partial data comes back when a step finds nothing or throws.
    var data = new AzureFunctionContextData();

    try
    {
        // With no function instance, an empty object is returned and the cold-start flag is not
        // consumed.
        if (arg1 == null)
            return data;

        // STEP 1 - InvocationId (from FunctionInstance.Id)
        data.InvocationId = ExtractInvocationId(arg1);

        // STEP 2 - FunctionName + TriggerType via IL metadata
        var methodInfo = ResolveMethodInfo(arg1);

        // An unresolved method leaves only InvocationId filled, with IsColdStart false and the
        // flag kept for a later call.
        if (methodInfo == null)
    return data;


        data.FunctionName = ExtractFunctionName(methodInfo);
        string trigger = ExtractTriggerType(methodInfo);
        data.TriggerType = trigger;

        // A null trigger counts as non-HTTP, so the request lookup is skipped.
        bool isHttpTrigger = trigger?.Equals("Http", StringComparison.OrdinalIgnoreCase) ?? false;

        // STEP 4 - HTTP request extraction via DI IHttpContextAccessor
        if (isHttpTrigger)
        {
            ExtractHttpFromInstanceServices(arg1, data);
        }

        // STEP 5 - Cold Start logic
        data.IsColdStart = _coldStart;
        _coldStart = false;
    }
    catch (Exception ex)
    {
        Console.WriteLine("AzureInProcessWatcherHandler ERROR: " + ex);
    }

    return data;
}



        private static string ExtractInvocationId(object functionInstance)
        {
            // FunctionInstance.Id
            var prop = functionInstance.GetType()
                .GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // A missing Id property or null value gives null; otherwise its string form, e.g. a
            // Guid's text.
            return prop?.GetValue(functionInstance)?.ToString();
        }

       
        
        /// <summary>
        /// Splits FullName at its last dot into type name and method name, e.g.
        /// "MyApp.Functions.Orders.Run" gives type "MyApp.Functions.Orders" and method "Run". Any
        /// exception in the lookup yields null.
        /// </summary>
        private static MethodInfo ResolveMethodInfo(object functionInstance)
        {
            try
            {
                var type = functionInstance.GetType();
                var functionDescriptorProp = type.GetProperty("FunctionDescriptor",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var functionDescriptor = functionDescriptorProp?.GetValue(functionInstance);
                if (functionDescriptor == null) return null;

                var fullNameProp = functionDescriptor.GetType().GetProperty("FullName",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var fullName = fullNameProp?.GetValue(functionDescriptor)?.ToString(); // "Class.Method"
                if (string.IsNullOrEmpty(fullName)) return null;

                // primeiro o tipo, depois o método
                var lastDot = fullName.LastIndexOf('.');
                string className = fullName.Substring(0, lastDot);  // MyApp.Functions.HttpTriggerSample
                string methodName = fullName.Substring(lastDot + 1); // HttpTrigger

                // Assemblies whose GetTypes throws contribute no types instead of aborting the
                // scan.
                var type2 = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .SelectMany(a =>
                    {
                        try { return a.GetTypes(); }
                        catch { return Type.EmptyTypes; }
                    })
                    .FirstOrDefault(t => t.FullName == className);

                // GetMethod by name alone searches public methods; a missing type or method gives
                // null.
                return type2?.GetMethod(methodName);
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Prefers a FunctionNameAttribute's Name, then a FunctionAttribute's Name, both matched by
        /// type name only, and falls back to the CLR method name. A matched attribute without a
        /// Name value returns null rather than falling back.
        /// </summary>
        private static string ExtractFunctionName(MethodInfo methodInfo)
        {
            if (methodInfo == null)
                return null;

            var attributes = methodInfo.GetCustomAttributes().ToList();

            // Caso FunctionNameAttribute exista
            var functionNameAttr = attributes
                .FirstOrDefault(a => a.GetType().Name == "FunctionNameAttribute");

            if (functionNameAttr != null)
            {
                var nameProp = functionNameAttr.GetType().GetProperty("Name");
                return nameProp?.GetValue(functionNameAttr)?.ToString();
            }

            // Caso usem FunctionAttribute("Name") na V2
            var functionAttr = attributes
                .FirstOrDefault(a => a.GetType().Name == "FunctionAttribute");

            if (functionAttr != null)
            {
                var nameProp = functionAttr.GetType().GetProperty("Name");
                return nameProp?.GetValue(functionAttr)?.ToString();
            }

            // Fallback
            return methodInfo.Name;
        }

        
        /// <summary>
        /// Requires "TriggerAttribute" in the attribute type name and strips it, e.g.
        /// BlobTriggerAttribute gives "Blob"; no matching parameter gives null.
        /// </summary>
        private static string ExtractTriggerType(MethodInfo methodInfo)
        {
            if (methodInfo == null)
                return null;

            // pega o parâmetro que tem o trigger
            var paramWithTrigger = methodInfo.GetParameters()
                .FirstOrDefault(p => p.GetCustomAttributes()
                    .Any(a => a.GetType().Name.Contains("TriggerAttribute")));

            if (paramWithTrigger == null)
                return null;

            // pega o atributo *do parâmetro*, não do método
            var triggerAttr = paramWithTrigger
                .GetCustomAttributes()
                .FirstOrDefault(a => a.GetType().Name.Contains("TriggerAttribute"));

            string raw = triggerAttr?.GetType().Name;

            return raw?.Replace("TriggerAttribute", "");
        }


 /// <summary>
 /// Each link must resolve in turn: InstanceServices as an IServiceProvider, the accessor interface
 /// found by name, the service, its HttpContext, then Request; any missing link returns quietly and
 /// leaves the HTTP fields untouched.
 /// </summary>
 private static void ExtractHttpFromInstanceServices(object functionInstance, AzureFunctionContextData data)
{
    try
    {
        var instanceServicesProp =
            functionInstance.GetType().GetProperty("InstanceServices");

        var services = instanceServicesProp?.GetValue(functionInstance) as IServiceProvider;
        if (services == null) return;

        var accessorType = AppDomain.CurrentDomain
            .GetAssemblies()
            .Select(a => a.GetType("Microsoft.AspNetCore.Http.IHttpContextAccessor"))
            .FirstOrDefault(t => t != null);

        if (accessorType == null) return;

        var accessor = services.GetService(accessorType);
        if (accessor == null) return;

        var contextProp = accessorType.GetProperty("HttpContext");
        var context = contextProp?.GetValue(accessor);

        if (context == null) return;

        var requestProp = context.GetType().GetProperty("Request");
        var request = requestProp?.GetValue(context);
        if (request == null) return;

        string scheme = request.GetType().GetProperty("Scheme")?.GetValue(request)?.ToString();
        string host   = request.GetType().GetProperty("Host")?.GetValue(request)?.ToString();
        string path   = request.GetType().GetProperty("Path")?.GetValue(request)?.ToString();
        string query  = request.GetType().GetProperty("QueryString")?.GetValue(request)?.ToString();
        string method = request.GetType().GetProperty("Method")?.GetValue(request)?.ToString();

        data.HttpMethod = method;
        data.Url = $"{scheme}://{host}{path}{query}";
    }
    catch (Exception ex)
    {
        Console.WriteLine("ExtractHttpFromInstanceServices ERROR: " + ex);
    }
}



    }
}
