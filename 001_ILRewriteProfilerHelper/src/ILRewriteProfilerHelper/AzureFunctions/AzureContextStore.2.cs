using System.Threading;

namespace ILRewriteProfilerHelper.AzureFunctions
{
    /// <summary>
    /// Holds one data instance per async flow; AsyncLocal carries it into awaited continuations,
    /// and a value set inside a child flow is not seen by the parent.
    /// </summary>
    public static class AzureContextStore
    {
        private static AsyncLocal<AzureFunctionContextData?> _current
            = new AsyncLocal<AzureFunctionContextData?>();

        public static void Set(AzureFunctionContextData data)
            => _current.Value = data;

        public static AzureFunctionContextData? Get()
            => _current.Value;

        public static void Clear()
            => _current.Value = null;
    }
}
