/*
 * Carries what is known about one function invocation: names and ids, trigger kind, HTTP request
 * details, the cold-start flag and, once the invocation finishes, its status code. The handlers
 * fill it by reflection and pass it along through AzureContextStore, so any property may still be
 * null. ToString writes selected properties as one comma-separated line for logging.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Text.Json;
using Microsoft.Extensions.Primitives;


namespace ILRewriteProfilerHelper.AzureFunctions
{
      public class AzureFunctionContextData
    {
        public string FunctionName { get; set; }
        public string InvocationId { get; set; }
        public string TriggerType { get; set; }
        public string Trigger { get; set; }
        public string HttpMethod { get; set; }
        public string Url { get; set; }
        public string EntryPoint { get; set; }

        public string FunctionId { get; set; }
        /// <summary>
        /// True when either trigger field names HTTP, ignoring case; an HttpTriggerAttribute
        /// parameter leads the handlers to set TriggerType "Http", and the invoker handler also
        /// sets Trigger "http".
        /// </summary>
        public bool IsWebTrigger => string.Equals(Trigger, "http", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(TriggerType, "Http", StringComparison.OrdinalIgnoreCase);
        public string RequestPath { get; set; }
        public string FunctionDirectory { get; set; }
        public IReadOnlyDictionary<string, object> Headers { get; set; }
        public string HeadersJson { get; set; }
        public bool IsColdStart { get; set; }
        /// <summary>
        /// Leaves out EntryPoint, FunctionId, FunctionDirectory and Headers; null values print as
        /// empty text, e.g. "StatusCode=, ".
        /// </summary>
        public override string ToString()
        {
            return $"FunctionName={FunctionName}, " +
                   $"InvocationId={InvocationId}, " +
                   $"TriggerType={TriggerType}, " +
                   $"Trigger={Trigger}, " +
                   $"HttpMethod={HttpMethod}, " +
                   $"Url={Url}, " +
                   $"RequestPath={RequestPath}, " +
                   $"ColdStart={IsColdStart}, " +
                   $"StatusCode={StatusCode}, " +
                   $"HeadersJson={HeadersJson}";
        }

        /// <summary>
        /// Stays null until HandleExit finds a non-null StatusCode on the invocation's result.
        /// </summary>
        public int? StatusCode { get; set; }

    }
}
