// Stand-in for the module drivers' own self test: the simulated module checks that it is open and that each
// supply rail is within 5 % of its nominal voltage, and appends each check to the named log, a file in the
// machine's temporary folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        /// <summary>The file the self test logs to under this name.</summary>
        public static string GetSelfTestLogFileName(string logFileName)
        {
            return Path.Combine(Path.GetTempPath(), logFileName + ".log");
        }

        /// <summary>Runs the checks; the log is closed after each run whatever closeLog asks.</summary>
        public bool RunSelfTest(string logFileName, bool closeLog)
        {
            StringBuilder log = new StringBuilder();
            bool passed = IsOpen;
            log.AppendFormat("{0} {1}: {2}\n", ModelName, SerialNumber, IsOpen ? "open" : "not open");
            foreach (KeyValuePair<string, double> rail in sm_SupplyRails)
            {
                double nominal = double.Parse(rail.Key.TrimEnd('V'), CultureInfo.InvariantCulture);
                double measured = MeasureTestPoint(rail.Key);
                bool railPassed = Math.Abs(measured - nominal) <= 0.05 * Math.Abs(nominal);
                log.AppendFormat("{0} {1}: {2:0.00} V, {3}\n", ModelName, rail.Key, measured, railPassed ? "Pass" : "Fail");
                passed &= railPassed;
            }
            File.AppendAllText(GetSelfTestLogFileName(logFileName), log.ToString());
            return passed;
        }
    }
}
