using System;
using ILRewriteProfilerHelper.Transport;

namespace ILRewriteProfilerHelper
{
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
