/*
 * Adapts an IDiagLatchAccess to the IPimLatchAccess interface by forwarding every property and
 * method to the wrapped latch, keeping no state of its own.
 */
using Agilent.ObtPhysics.Mpa;

namespace Agilent.ObtPhysics.HotPlug
{
    internal class MpaLatchAccess : IPimLatchAccess
    {
        /// <summary>
        /// Public and writable, so assigning a new latch redirects all later calls to it.
        /// </summary>
        public IDiagLatchAccess Latch;

        public MpaLatchAccess(IDiagLatchAccess latch)
        {
            Latch = latch;
        }

        public bool Lock
        {
            get { return Latch.Lock; }
            set { Latch.Lock = value; }
        }

        public int NumberOfElements
        {
            get { return Latch.NumberOfElements; }
        }

        public bool ContinuousDataStream
        {
            get { return Latch.ContinuousDataStream; }
        }

        public ulong Value
        {
            get { return Latch.Value; }
        }

        /// <summary>
        /// Each Set and Get returns the wrapped latch's result unchanged.
        /// </summary>
        public bool Set(ulong value)
        {
            return Latch.Set(value);
        }

        public bool Set(ulong[] buffer)
        {
            return Latch.Set(buffer);
        }

        public bool Get(ulong[] buffer)
        {
            return Latch.Get(buffer);
        }
    }
}
