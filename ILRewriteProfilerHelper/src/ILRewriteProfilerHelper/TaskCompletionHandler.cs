using System;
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
        /// the StatusCode of its result, such as an HttpResponseMessage (-1 without one); a positive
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
        public static void HandleTransactionEnd(Task task, IntPtr tlsData, ulong finfo, string backendName, ulong threadId, string requestNotificationPhase, long starttime, int hashCode, string query, long sequence_number)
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
            object result = task.GetType().GetProperty("Result")?.GetValue(task, null);
            object status = result?.GetType().GetProperty("StatusCode")?.GetValue(result, null);
            return status is int || status is Enum ? Convert.ToInt32(status) : -1;
        }
    }
}
