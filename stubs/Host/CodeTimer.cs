// Stand-in for the PhysicsServer host's code timer (Agilent.Physics.Timing.CodeTimer).
using System.Diagnostics;

namespace Agilent.Physics.Timing
{
    public class CodeTimer
    {
        private readonly Stopwatch m_Stopwatch = new Stopwatch();

        public void Start()
        {
            m_Stopwatch.Restart();
        }

        /// <summary>Stops the timer and returns the elapsed time in seconds.</summary>
        public double Stop()
        {
            m_Stopwatch.Stop();
            return m_Stopwatch.Elapsed.TotalSeconds;
        }
    }
}
