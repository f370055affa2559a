/*
 * Runs a caller-supplied delegate as a thread pool work item and then sets a ManualResetEvent, so
 * a waiting thread can tell when that work has finished.
 */
using System;
using System.Threading;

namespace Agilent.SAPhysics.PowerServo
{
    public class ThreadWithDelegate
    {
        public delegate void DoWorkExternal();
        public DoWorkExternal WorkExternal;

        private ManualResetEvent _doneEvent;

        public ThreadWithDelegate(ManualResetEvent doneEvent)
        {
            _doneEvent = doneEvent;
        }

        // Wrapper method for use with thread pool.
        public void ThreadPoolCallback(Object threadContext)
        {           
            this.WorkExternal(); // Do work
            _doneEvent.Set();
        }
    }
}
