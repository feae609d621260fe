/*
 * Keeps one AzureFunctionContextData per async execution flow through an AsyncLocal, so an
 * invocation's entry hook can store it and later code in that same flow can read or clear it.
 */
using System.Threading;

namespace ILRewriteProfilerHelper.AzureFunctions
{
    public static class AzureContextStore
    {
        private static readonly AsyncLocal<AzureFunctionContextData> _current = new AsyncLocal<AzureFunctionContextData>();

        public static void Set(AzureFunctionContextData data)
        {
            _current.Value = data;
        }

        public static AzureFunctionContextData Get()
        {
            return _current.Value;
        }

        public static void Clear()
        {
            _current.Value = null;
        }
    }
}
