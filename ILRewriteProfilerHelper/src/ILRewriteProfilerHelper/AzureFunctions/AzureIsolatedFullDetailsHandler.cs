/*
 * Builds an AzureFunctionContextData from an isolated-worker function context using reflection
 * only. Extract reads the function name and invocation id, then ExtractTrigger scans the
 * definition's parameters for a trigger attribute to set TriggerType and Trigger.
 * data.IsWebTrigger is read only after that call. ExtractHttp runs only for a web trigger when the
 * ASP.NET Core HTTP extension assembly is not loaded, and ExtractHeaders always runs afterwards.
 * Each helper catches and logs its own exceptions, so a failing step leaves fields set by earlier
 * steps in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ILRewriteProfilerHelper.AzureFunctions
{
    /// <summary>
    /// Reads invocation details from an isolated-worker function context by reflection only, so no
    /// compile-time reference to the worker types is needed; every lookup tolerates a missing
    /// member by leaving the field unset.
    /// </summary>
    public static class AzureIsolatedFullDetailsHandler
    {
        /// <summary>
        /// Compared against the simple name of every assembly loaded in the current AppDomain; a
        /// match skips ExtractHttp.
        /// </summary>
        private const string AspNetCoreExtensionsAssemblyName = "Microsoft.Azure.Functions.Worker.Extensions.Http.AspNetCore";
        /// <summary>
        /// Resolved with Assembly.GetType on the assembly that defines the Features object's
        /// runtime type; if that assembly lacks the type, ExtractHttp returns early.
        /// </summary>
        private const string IFunctionInputBindingFeatureTypeName = "Microsoft.Azure.Functions.Worker.Context.Features.IFunctionInputBindingFeature";

        /// <summary>
        /// Never throws: any failure is logged and the partly filled data is returned, and a null
        /// context yields an empty instance.
        /// </summary>
        public static AzureFunctionContextData Extract(object functionContext)
        {
            // Created before the try so both the normal path and the catch path return the same,
            // possibly partly filled, instance.
            var data = new AzureFunctionContextData();
            try
            {
                if (functionContext == null) return data;
                

                // Lookups use the concrete runtime type, so a property absent from it gives null
                // through the ?. chains instead of throwing.
                var contextType = functionContext.GetType();

                // -------------------------
                // FUNCTION DEFINITION
                // -------------------------
                var functionDefinition = contextType
                    .GetProperty("FunctionDefinition")?
                    .GetValue(functionContext);

                // Stays null when FunctionDefinition or its Name property is missing or null.
                data.FunctionName = functionDefinition?
                    .GetType()?
                    .GetProperty("Name")?
                    .GetValue(functionDefinition)?
                    .ToString();

                // Taken through ToString, so any id type works; null when the property is absent.
                data.InvocationId = contextType
                    .GetProperty("InvocationId")?
                    .GetValue(functionContext)?
                    .ToString();

                // -------------------------
                // TRIGGER METADATA
                // -------------------------
                ExtractTrigger(functionDefinition, data);

                // -------------------------
                // Check for ASP.NET Core binding
                // -------------------------
                bool hasAspNetCoreExtension =
                    AppDomain.CurrentDomain.GetAssemblies()
                    .Any(a => a.GetName().Name == AspNetCoreExtensionsAssemblyName);

                // Diagnostics go to standard output for every invocation.
                Console.WriteLine("HasAspNetCoreExtension: " + hasAspNetCoreExtension);
                Console.WriteLine("IsWebTrigger: " + data.IsWebTrigger);
                // -------------------------
                // HTTP METADATA (Non AspNetCore only)
                // -------------------------
                if (data.IsWebTrigger && !hasAspNetCoreExtension)
                {
                    // Sets HttpMethod, Url and RequestPath when binding yields the expected
                    // request object.
                    ExtractHttp(functionContext, data);
                }

                // -------------------------
                // HEADERS
                // -------------------------
                ExtractHeaders(functionContext, data);
            }
            catch (Exception ex)
            {
                Console.WriteLine("AzureIsolatedFullDetailsHandler ERROR: " + ex);
            }
            return data;
        }

        //-----------------------------------
        // TRIGGER EXTRACTION
        //-----------------------------------
        private static void ExtractTrigger(
            object functionDefinition,
            AzureFunctionContextData data)
        {
            // Without a definition there are no parameters to inspect, so TriggerType and Trigger
            // stay unset.
            if (functionDefinition == null)
                return;
            var parameters = functionDefinition
                .GetType()
                .GetProperty("Parameters")?
                .GetValue(functionDefinition) as IEnumerable;

            // A Parameters value that is missing or not enumerable leaves the trigger fields
            // unset.
            if (parameters == null)
                return;

            foreach (var param in parameters)
            {
                // The as cast succeeds only for a dictionary compatible with
                // IReadOnlyDictionary<string, object>; otherwise the parameter is skipped.
                var properties = param
                    .GetType()
                    .GetProperty("Properties")?
                    .GetValue(param) as IReadOnlyDictionary<string, object>;

                if (properties == null || properties.Count == 0)
                    continue;

                // Prefer binding attribute key
                if (!properties.TryGetValue("bindingAttribute", out var bindingAttr))
                {
                    // Fallback is the first value whose runtime type name contains "Trigger"; for
                    // a null value the ?. chain gives null, which is not equal to true, so it is
                    // skipped.
                    bindingAttr = properties.Values
                        .FirstOrDefault(v =>
                            v?.GetType().Name.Contains("Trigger") == true);
                }

                // A parameter with no usable attribute is skipped so the next one can supply the
                // trigger.
                if (bindingAttr == null)
                    continue;

                // The short type name is used, without namespace, so attributes from different
                // namespaces with the same name map alike.
                var attrName = bindingAttr.GetType().Name;

                // Strips the attribute suffix, e.g. HttpTriggerAttribute gives "Http" and
                // QueueTriggerAttribute gives "Queue".
                data.TriggerType = attrName
                    .Replace("TriggerAttribute", "");

                // Comparison is on the lowercased TriggerType; names not listed map to "other".
                data.Trigger = data.TriggerType?.ToLower() switch
                {
                    "http" => "http",
                    "timer" => "timer",
                    "servicebus" => "pubsub",
                    "queue" => "pubsub",
                    _ => "other"
                };

                // Only the first parameter that yields an attribute is used, even if later
                // parameters carry triggers too.
                break;
            }
        }


        //-----------------------------------
        // HTTP EXTRACTION (Non AspNetCore)
        //-----------------------------------
        private static void ExtractHttp(
            object functionContext,
            AzureFunctionContextData data)
        {
            try
            {
                var featuresProp = functionContext
                    .GetType()
                    .GetProperty("Features");

                var features = featuresProp?.GetValue(functionContext);
                // No Features collection means no way to run input binding, so the HTTP fields
                // stay unset.
                if (features == null)
                    return;

                // If the runtime type declares more than one public method named Get, GetMethod
                // throws AmbiguousMatchException, which the outer catch logs.
                var getMethod = features.GetType().GetMethod("Get");

                var inputFeatureType = features
                .GetType()
                .Assembly
                .GetType(IFunctionInputBindingFeatureTypeName);

                if (inputFeatureType == null)
                    return;

                // Get is generic, so it has to be closed over the input binding feature type found
                // in the same assembly as the features collection.
                var genericGet = getMethod!.MakeGenericMethod(inputFeatureType);
                // Called with no arguments, as a parameterless generic Get.
                var feature = genericGet.Invoke(features, null);

                var bindMethod = inputFeatureType.GetMethod("BindFunctionInputAsync");

                // If feature is null, invoking this instance method throws TargetException, which
                // is caught and logged below.
                var taskObj = bindMethod!.Invoke(
                    feature,
                    new object[] { functionContext });

                // BindFunctionInputAsync returns a ValueTask; AsTask().Wait() blocks the calling
                // thread until binding completes, and dynamic is used to reach Result without
                // knowing the result type.
                dynamic task = taskObj;
                // A binding failure surfaces from Wait as an AggregateException and ends in the
                // outer catch.
                task.AsTask().Wait();
                dynamic result = task.Result;

                object[]? values = result.Values;

                // The lifted comparison is false for both a null and an empty array, so either
                // skips extraction.
                if (values?.Length > 0)
                {
                    // Only the first bound input value is inspected.
                    dynamic sourceData = values[0];

                    // Matched by type name only; any other first input value leaves the HTTP
                    // fields unset.
                    if (sourceData != null &&
                        sourceData.GetType().Name == "GrpcHttpRequestData")
                    {
                        // Read dynamically from the request object and assigned first, so it
                        // remains set if BindingData is unavailable or lacks a Method key.
                        data.HttpMethod =
                            sourceData.Method;

                        // Enhanced extraction using BindingData if available
                        try
                        {
                            Console.WriteLine("---- HTTP EXTRACTION (BindingData) START ----");

                            // BindingData is reached through the same property chain that
                            // ExtractHeaders uses.
                            var bindingContextProp = functionContext.GetType().GetProperty("BindingContext");
                            var bindingContext = bindingContextProp?.GetValue(functionContext);

                            var bindingDataProp = bindingContext?.GetType().GetProperty("BindingData");
                            var bindingDataObj = bindingDataProp?.GetValue(bindingContext);

                            var bindingData = bindingDataObj as IReadOnlyDictionary<string, object>;

                            if (bindingData == null)
                            {
                                Console.WriteLine("BindingData is NULL");
                                // Leaves the method read from the request object in place.
                                return;
                            }

                            // Print all keys once
                            foreach (var kv in bindingData)
                            {
                                // Writes one line per key on every HTTP invocation.
                                Console.WriteLine($"BindingData Key: {kv.Key}");
                            }

                            // Extract Method
                            if (bindingData.TryGetValue("Method", out var methodValObj))
                            {
                                // Overrides the method taken from the request object when
                                // BindingData also carries it.
                                data.HttpMethod = methodValObj?.ToString();
                                Console.WriteLine("HttpMethod: " + data.HttpMethod);
                            }

                            // Extract Uri
                            if (bindingData.TryGetValue("Uri", out var uriValObj))
                            {
                                var uriValStr = uriValObj?.ToString();
                                Console.WriteLine("Uri from BindingData: " + uriValStr);

                                // A null or empty Uri value leaves Url and RequestPath unset.
                                if (!string.IsNullOrEmpty(uriValStr))
                                {
                                    data.Url = uriValStr;

                                    try
                                    {
                                        var uri = new Uri(uriValStr);
                                        data.RequestPath = uri.AbsolutePath;
                                    }
                                    catch
                                    {
                                        // If parsing fails, the raw string is kept as the path.
                                        data.RequestPath = uriValStr;
                                    }
                                }
                            }

                            Console.WriteLine("---- HTTP EXTRACTION (BindingData) END ----");
                        }
                        catch (Exception bindEx)
                        {
                            // Fields assigned before the exception keep their values.
                            Console.WriteLine("BindingData HTTP extraction error: " + bindEx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any earlier reflection, binding or dynamic binder failure ends here, leaving the
                // fields already set in place.
                Console.WriteLine("ExtractHttp ERROR: " + ex);
            }
        }

        //-----------------------------------
        // HEADERS
        //-----------------------------------
        private static void ExtractHeaders(
            object functionContext,
            AzureFunctionContextData data)
        {
            try
            {
                var bindingContext = functionContext
                    .GetType()
                    .GetProperty("BindingContext")?
                    .GetValue(functionContext);

                // A BindingData value that is not compatible with IReadOnlyDictionary<string,
                // object> becomes null and ends the method.
                var bindingData = bindingContext?
                    .GetType()
                    .GetProperty("BindingData")?
                    .GetValue(bindingContext)
                    as IReadOnlyDictionary<string, object>;

                if (bindingData == null)
                    return;

                // Without a Headers key, HeadersJson is left unset.
                if (bindingData.ContainsKey("Headers"))
                {
                    // The stored text is whatever ToString returns for the value, and a null value
                    // leaves HeadersJson null.
                    var headersJson =
                        bindingData["Headers"]?.ToString();

                    data.HeadersJson = headersJson;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only; trigger and HTTP fields set earlier are unaffected.
                Console.WriteLine("ExtractHeaders ERROR: " + ex);
            }
        }
    }
}
