using System;
using System.Net.Http;
using System.Threading.Tasks;
using ILRewriteProfilerHelper.AzureFunctions;
using ILRewriteProfilerHelper.Transport;
using ProfilerHelper;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Reports the end of an asynchronous call when the Task the instrumented method returned
    /// completes. The continuation runs on the thread that completes the task.
    /// </summary>
    public static class TaskCompletionHandler
    {
        // isAsynCall value of a report sent when the task completes.
        private const int ASYNC_COMPLETE = 2;

        /// <summary>
        /// Runs onSuccess or onFault by the task's outcome, then onComplete; any may be null.
        /// </summary>
        public static void Handle(Task task, Action onSuccess, Action<Exception> onFault, Action onComplete)
        {
            task.ContinueWith(t =>
            {
                try
                {
                    if (t.IsFaulted)
                    {
                        onFault?.Invoke(t.Exception?.GetBaseException());
                    }
                    else if (!t.IsCanceled)
                    {
                        onSuccess?.Invoke();
                    }
                    onComplete?.Invoke();
                }
                catch (Exception e)
                {
                    ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Exception in task completion: " + e.Message);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Sends the exit of the call when the task completes, with the time since starttime and
        /// the status of an HttpResponseMessage result (-1 for other results); a positive
        /// sequence_number is the one the HTTP entry got and goes with the HTTP report.
        /// </summary>
        public static void Handle(Task task, IntPtr tlsData, ulong finfo, string backendName, ulong threadId, string requestNotificationPhase, long starttime, int hashCode, string query, long sequence_number)
        {
            Handle(task, null, null, () =>
            {
                int statusCode = GetStatusCode(task);
                long duration = PerfCounter.Duration(starttime);
                if (sequence_number > 0)
                {
                    NativeMethodsWrapper.SendToNDC_BridgeCore_HTTP(tlsData, finfo, 1, backendName, statusCode, duration, threadId, 0, requestNotificationPhase, query, starttime, hashCode, sequence_number, ASYNC_COMPLETE);
                }
                else
                {
                    NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, finfo, 1, backendName, statusCode, duration, threadId, 0, requestNotificationPhase, query, starttime, hashCode, ASYNC_COMPLETE);
                }
            });
        }

        /// <summary>
        /// Transaction end: when the task completes the exit is sent and the flow is ended with the
        /// status of the function context (or of the result) and freed.
        /// </summary>
        public static void Handle1(Task task, IntPtr tlsData, ulong finfo, string backendName, ulong threadId, string requestNotificationPhase, long starttime, int hashCode, string query, long sequence_number)
        {
            AzureFunctionContextData context = AzureContextStore.Get();
            Handle(task, null, null, () =>
            {
                int statusCode = context?.StatusCode ?? GetStatusCode(task);
                long duration = PerfCounter.Duration(starttime);
                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, finfo, 1, backendName, statusCode, duration, threadId, 0, requestNotificationPhase, query, starttime, hashCode, ASYNC_COMPLETE);
                NativeMethodsWrapper.endFP_Bridge(tlsData, finfo, statusCode, starttime + duration);
                NativeMethodsWrapper.freeTLSData(tlsData);
            });
        }

        private static int GetStatusCode(Task task)
        {
            if (task.IsFaulted || task.IsCanceled)
            {
                return -1;
            }
            if (task is Task<HttpResponseMessage> response && response.Result != null)
            {
                return (int)response.Result.StatusCode;
            }
            object result = task.GetType().GetProperty("Result")?.GetValue(task, null);
            object status = result?.GetType().GetProperty("StatusCode")?.GetValue(result, null);
            return status is int || status is Enum ? Convert.ToInt32(status) : -1;
        }
    }

    /// <summary>
    /// C-style character search: the rest of the string from the first (StrChr) or last (StrRChr)
    /// occurrence of the character, or null when it does not occur.
    /// </summary>
    public static class StringFunctions
    {
        public static string StrChr(string str, char ch)
        {
            int idx = str.IndexOf(ch);
            return idx < 0 ? null : str.Substring(idx);
        }

        public static string StrRChr(string str, char ch)
        {
            int idx = str.LastIndexOf(ch);
            return idx < 0 ? null : str.Substring(idx);
        }
    }

    /// <summary>
    /// Custom log hook (kind 83). The profiler says which argument holds the message, counting from
    /// 1 (1 to 5 mean args0 to args4); a string there is dumped to the current flow.
    /// </summary>
    public static class HandleCustomLog
    {
        public static void HandleLogger(IntPtr tlsData, string methodName, object args0, object args1, object args2, object args3, object args4)
        {
            int loc = NativeMethodsWrapper.getArgsPosForCustomLog(methodName);
            object[] args = new object[] { args0, args1, args2, args3, args4 };
            if (loc > 5 || loc <= 0)
            {
                ProfilerHelper.Log(ProfilerHelper.MSG_ERROR, "Position of argument in method is greater than 5 or equal to 0 and currently we do not handle for these cases.");
                return;
            }
            if (args[loc - 1] is string customData && customData.Length > 0)
            {
                NativeMethodsWrapper.dumpLogMessage_Bridge(tlsData, customData);
            }
        }
    }
}
