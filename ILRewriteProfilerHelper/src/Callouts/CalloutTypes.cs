namespace Callouts
{
    /// <summary>
    /// Levels the call-site wrappers log and compare with: errors are level 0, as in the helper.
    /// </summary>
    public enum DebugMsgLevel
    {
        DEBUG_MSG_ERROR = 0,
        DEBUG_MSG_INFO = 1
    }

    /// <summary>
    /// Event type of a wrapper's report: the call begins (entry) or ends (exit).
    /// </summary>
    public enum cbHdrType
    {
        CALLOUT_BEGIN = 0,
        CALLOUT_END = 1
    }

    public static class Constant
    {
        // Status sent while no status of the call is known.
        public const int INVALID_RET_CODE = -1;
    }
}
