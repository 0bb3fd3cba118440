using System;
using System.Diagnostics;

namespace FireRender.Types.Common
{
    public static class StopwatchExtensions
    {
        /// <param name="decimals">Default amount of decimals is good enough for a milisecond.</param>
        public static double GetElapsedSeconds(this Stopwatch stopwatch, int decimals = 6)
        {
            // Uses raw ticks over the timer frequency, so the result is in seconds, e.g. 2,500,000
            // ticks at 10,000,000 per second gives 0.25.
            return Math.Round((double)stopwatch.ElapsedTicks / Stopwatch.Frequency, decimals);
        }
    }
}
