// Stand-in for a look into the smart noise source on the simulated USB bus: what the device behind the
// WinUSB stand-in (WinUSB.c) holds, its power state, its temperature and its EEPROM.
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.ObtPhysics.Simulation
{
    public static class SimulatedNoiseSource
    {
        private const int EepromSize = 2048;

        [DllImport("WinUSB.dll")]
        private static extern int SimulatedSns_GetPowerOn();

        [DllImport("WinUSB.dll")]
        private static extern void SimulatedSns_SetTemperature(double kelvin);

        [DllImport("WinUSB.dll")]
        private static extern void SimulatedSns_ReadEeprom(byte[] buffer, int length);

        /// <summary>The noise diode is powered.</summary>
        public static bool PowerOn
        {
            get { return SimulatedSns_GetPowerOn() != 0; }
        }

        /// <summary>The temperature the source measures, in kelvin.</summary>
        public static double Temperature
        {
            set { SimulatedSns_SetTemperature(value); }
        }

        /// <summary>The ENR table its EEPROM holds: the text up to the erased bytes.</summary>
        public static string EnrTable
        {
            get
            {
                byte[] eeprom = new byte[EepromSize];
                SimulatedSns_ReadEeprom(eeprom, eeprom.Length);
                int length = 0;
                while (length < eeprom.Length && eeprom[length] != 0x00 && eeprom[length] != 0xFF)
                {
                    length++;
                }
                return Encoding.ASCII.GetString(eeprom, 0, length);
            }
        }
    }
}
