using System;

namespace ProfilerHelper
{
    /// <summary>
    /// Times are microseconds since 1970-01-01 UTC, so one tick (100 ns) in ten is kept.
    /// </summary>
    class PerfCounter
    {
        private static DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Returns the start time, which the caller hands back to Duration.
        /// </summary>
        public static long Start()
        {
            long time = (DateTime.UtcNow - baseTime).Ticks / 10L;
            return time;
        }

        /// <summary>
        /// Takes the start returned by Start; 2500 µs elapsed returns 2500.
        /// </summary>
        public static long Duration(long stime)
        {
            try
            {
                TimeSpan ts = DateTime.UtcNow - baseTime;
                long ctime = ts.Ticks / 10L;
                long st = stime;
                long dur = ctime - st;
                return dur;
            }
            catch (Exception)
            {
            }
            return 0;
        }
    } 
}
