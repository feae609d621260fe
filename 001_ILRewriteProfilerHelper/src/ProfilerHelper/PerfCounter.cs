using System;

namespace ProfilerHelper
{
    /// <summary>
    /// Times are microseconds since 1970-01-01 UTC, so one tick (100 ns) in ten is kept.
    /// </summary>
    class PerfCounter
    {
        private static DateTime baseTime = DateTime.MinValue;

        /// <summary>
        /// stime is the address of a long; the start time is written there.
        /// </summary>
        public static unsafe void Start(long stime)
        {
            if (baseTime == DateTime.MinValue)
            {
                baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            }
            long time = (DateTime.UtcNow - baseTime).Ticks / 10L;
            *((long*)stime) = time;
        }

        /// <summary>
        /// Reads the start written by Start at the same address; 2500 µs elapsed returns 2500.
        /// </summary>
        public static unsafe long Duration(long stime)
        {
            try
            {
                TimeSpan ts = DateTime.UtcNow - baseTime;
                long ctime = ts.Ticks / 10L;
                long st = (*((long*)stime));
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
