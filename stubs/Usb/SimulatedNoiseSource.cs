// Stand-in for a look into the smart noise source on the simulated USB bus: the power state of the device
// behind the WinUSB stand-in (WinUSB.c).
using System.Runtime.InteropServices;

namespace Agilent.ObtPhysics.Simulation
{
    public static class SimulatedNoiseSource
    {
        [DllImport("WinUSB.dll")]
        private static extern int SimulatedSns_GetPowerOn();

        /// <summary>The noise diode is powered.</summary>
        public static bool PowerOn
        {
            get { return SimulatedSns_GetPowerOn() != 0; }
        }
    }
}
