/*
 * Hands out distinct, rising long values within a process, starting from the current UTC tick
 * count.
 */
namespace ILRewriteProfilerHelper
{
    public static class UniqueNumberGenerator
    {
        private static long _counter = System.DateTime.UtcNow.Ticks;

        public static long Next()
        {
            // The atomic increment stops concurrent callers from getting the same value.
            return System.Threading.Interlocked.Increment(ref _counter);
        }
    }
}
