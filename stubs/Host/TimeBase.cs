// Stand-in for the PhysicsServer host's time base and system timer (Agilent.Physics.Timing.TimeBase,
// SystemTimer): a free-running counter of 10 MHz and waits measured against it.
using System.Diagnostics;
using System.Threading;

namespace Agilent.Physics.Timing
{
    public static class TimeBase
    {
        /// <summary>Counts per second of TimeBaseCount.</summary>
        public static long TimeBaseFreq
        {
            get { return 10000000; }
        }

        /// <summary>The counter: counts since the controller started.</summary>
        public static long TimeBaseCount
        {
            get { return (long)(Stopwatch.GetTimestamp() * ((double)TimeBaseFreq / Stopwatch.Frequency)); }
        }
    }

    public static class SystemTimer
    {
        /// <summary>Waits the given time in seconds.</summary>
        public static void Tarry(double seconds)
        {
            long end = TimeBase.TimeBaseCount + (long)(seconds * TimeBase.TimeBaseFreq);
            for (long left = end - TimeBase.TimeBaseCount; left > 0; left = end - TimeBase.TimeBaseCount)
            {
                Thread.Sleep((int)System.Math.Max(1, left * 1000 / TimeBase.TimeBaseFreq));
            }
        }
    }
}
