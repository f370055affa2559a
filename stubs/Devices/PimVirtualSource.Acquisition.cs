// Stand-in for the simulated source module driver (PimVirtualSource), its front panel part: the physics
// access LED, which the M9430A source (PimB2Source) lights for every request that accesses the hardware.
using System;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        /// <summary>When the physics access LED was last lit.</summary>
        public DateTime PhysicsAccessLedTime { get; private set; }

        public void SetPhysicsAccessLed()
        {
            PhysicsAccessLedTime = DateTime.Now;
        }
    }
}
