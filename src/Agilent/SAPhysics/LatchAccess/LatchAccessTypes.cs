using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.LatchAccess
{
    /// <summary>Latch names are the module prefix, a space and the module's latch name.</summary>
    [Serializable]
    public class LatchAccessParameters : PhysicsParameters
    {
        /// <summary>Lock state (bool) to write, by latch name.</summary>
        public Hashtable SetLockStateTable { get; set; } = new Hashtable();

        /// <summary>Value to write (ulong, or ulong[] for a latch of several elements), by latch name.</summary>
        public Hashtable SetValueTable { get; set; } = new Hashtable();

        /// <summary>Latch names in the order their values are written; empty writes in any order.</summary>
        public ArrayList SetValuePriority { get; set; } = new ArrayList();

        /// <summary>Latch names whose values to read, or "ALL".</summary>
        public ArrayList ReadValueArrayList { get; set; } = new ArrayList();

        /// <summary>Latch names whose lock states to read, or "ALL".</summary>
        public ArrayList ReadLockStateArrayList { get; set; } = new ArrayList();
    }

    /// <summary>
    /// Result of a latch access: the values and lock states that were read, each table keyed by
    /// latch name.
    /// </summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// Null until SetValues is called; the table passed in is stored as is, not copied.
        /// </summary>
        public Hashtable Values { get; private set; }

        /// <summary>
        /// Null until SetLockStates is called.
        /// </summary>
        public Hashtable LockStates { get; private set; }

        public void SetValues(Hashtable values)
        {
            Values = values;
        }

        public void SetLockStates(Hashtable lockStates)
        {
            LockStates = lockStates;
        }
    }

    /// <summary>
    /// The args parameter is typed object, so handlers must cast it to the result type they expect.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public interface ILatchAccessEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }
}
