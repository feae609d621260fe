/*
 * Collects Azure Functions invocation details into the AzureFunctionContextData held by
 * AzureContextStore, driven by the name of the method being hooked. When AzureContextStore.Get
 * returns null, nothing happens. A name containing "AddHttpContextToFunctionContext" reads
 * function metadata, the invocation id and the request URL by reflection. Result-handling names
 * read the response status code, print the gathered data and clear the store. Data must therefore
 * be placed in the store before the request hook and is dropped after the response hook.
 */
using System;

namespace ILRewriteProfilerHelper.AzureFunctions
{
    public static class AzureIsolatedHttpMiddlewareHandler
    {
        public static void Handle(
            string methodName,
            object arg1,
            object arg2)
        {
            var data = AzureContextStore.Get();
            if (data == null)
                return;

            // Matching is by substring, so one name could trigger both the request and the
            // response branch, in that order.
            if (methodName.Contains("AddHttpContextToFunctionContext"))
            {
                CaptureRequest(arg1, arg2, data);
            }

            if (methodName.Contains("TryHandleHttpResult") ||
                methodName.Contains("TryHandleOutputBindingsHttpResult"))
            {
                // Prefers arg2 as the object holding Response and falls back to arg1 only when
                // arg2 is null.
                CaptureResponse(arg2 ?? arg1, data);
                Console.WriteLine("FINAL AZURE DATA: " + data);
                // After clearing, later calls return early until new data is stored.
                AzureContextStore.Clear();
            }
        }

        /// <summary>
        /// Every value is read by property name; a missing property gives a null PropertyInfo, and
        /// the ?. chains turn that into a null field instead of an error.
        /// </summary>
        private static void CaptureRequest(object functionContext, object httpContext, AzureFunctionContextData data)
        {
            try
            {
                // FUNCTION CONTEXT
                if (functionContext != null)
                {
                    var functionContextType = functionContext.GetType();

                    // FunctionDefinition
                    var fnDefProp = functionContextType.GetProperty("FunctionDefinition");
                    var fnDef = fnDefProp?.GetValue(functionContext);

                    if (fnDef != null)
                    {
                        var fnDefType = fnDef.GetType();

                        var nameProp = fnDefType.GetProperty("Name");
                        var entryProp = fnDefType.GetProperty("EntryPoint");
                        var idProp = fnDefType.GetProperty("Id");

                        data.FunctionName = nameProp?.GetValue(fnDef)?.ToString();
                        data.EntryPoint = entryProp?.GetValue(fnDef)?.ToString();
                        data.FunctionId = idProp?.GetValue(fnDef)?.ToString();

                        Console.WriteLine("FUNCTION METADATA CAPTURED:");
                        Console.WriteLine("Function Name: " + data.FunctionName);
                        Console.WriteLine("Entry Point  : " + data.EntryPoint);
                        Console.WriteLine("Function Id  : " + data.FunctionId);
                    }

                    // InvocationId
                    var invocationProp = functionContextType.GetProperty("InvocationId");
                    data.InvocationId = invocationProp?.GetValue(functionContext)?.ToString();

                    Console.WriteLine("InvocationId: " + data.InvocationId);
                }

                // HTTP CONTEXT
                if (httpContext == null) return;

                var requestProp = httpContext.GetType().GetProperty("Request");
                var request = requestProp?.GetValue(httpContext);
                if (request == null) return;

                var requestType = request.GetType();

                var schemeProp = requestType.GetProperty("Scheme");
                var hostProp = requestType.GetProperty("Host");
                var pathProp = requestType.GetProperty("Path");
                var queryProp = requestType.GetProperty("QueryString");
                var methodProp = requestType.GetProperty("Method");

                var scheme = schemeProp?.GetValue(request)?.ToString();
                var host = hostProp?.GetValue(request)?.ToString();
                var path = pathProp?.GetValue(request)?.ToString();
                var query = queryProp?.GetValue(request)?.ToString();
                var method = methodProp?.GetValue(request)?.ToString();

                data.HttpMethod = method;
                data.RequestPath = path;
                data.Url = $"{scheme}://{host}{path}{query}";

                Console.WriteLine("HTTP REQUEST CAPTURED: " + data.Url);
            }
            catch (Exception ex)
            {
                // Exceptions from reflection or getters are logged and swallowed, so the hooked
                // call goes on; fields assigned before the throw stay set.
                Console.WriteLine("CaptureRequest ERROR: " + ex);
            }
        }


        //-----------------------------------
        // CAPTURE RESPONSE
        //-----------------------------------
        private static void CaptureResponse(
            object httpContext,
            AzureFunctionContextData data)
        {
            try
            {
                var response = httpContext?
                    .GetType()
                    .GetProperty("Response")?
                    .GetValue(httpContext);

                var statusCode = response?
                    .GetType()
                    .GetProperty("StatusCode")?
                    .GetValue(response);
                
                // Unboxes directly, so StatusCode must be a boxed int. Any other type throws and
                // is logged below, and a null leaves the previous StatusCode unchanged.
                if (statusCode != null)
                    data.StatusCode = (int)statusCode;
            }
            catch (Exception ex)
            {
                Console.WriteLine("CaptureResponse ERROR: " + ex);
            }
        }
    }
}
