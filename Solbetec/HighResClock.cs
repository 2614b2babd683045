using System;
using System.Diagnostics;

namespace Solbetec
{
    /// <summary>
    /// Local time with finer than millisecond resolution: the UTC time taken once, advanced by a
    /// Stopwatch, which counts far finer than the system clock's tick.
    /// </summary>
    public static class HighResClock
    {
        private static readonly DateTime startUtc = DateTime.UtcNow;
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public static DateTime Now
        {
            get { return (startUtc + stopwatch.Elapsed).ToLocalTime(); }
        }
    }
}
