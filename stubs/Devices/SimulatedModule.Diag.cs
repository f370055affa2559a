// Stand-in for the module drivers' diagnostic access (IPimDiagAccess): the simulated module's thermometers,
// hardware statistics, FPGAs, cal files (working copy and flash, in SimulatedCalFiles), test points and
// latches, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agilent.ObtPhysics.Mpa;
using Agilent.SAPhysics.PhysicsHardwareStatistics;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        private const string FpgaVersion = "01.02.03.00";
        private static readonly string[] sm_LatchNames = { "ATTEN", "IF_GAIN", "LO_SELECT" };
        private static readonly Dictionary<string, double> sm_SupplyRails = new Dictionary<string, double>
        {
            { "+5V", 5.02 }, { "+3.3V", 3.31 }, { "+1.8V", 1.79 }, { "-12V", -11.96 }
        };

        private Dictionary<string, SimulatedLatch> m_Latches;
        private Dictionary<string, double> m_Statistics = new Dictionary<string, double> { { "PowerOnHours", 0.0 }, { "PowerCycles", 1.0 } };
        private DateTime m_StatisticsSince = DateTime.Now;

        /// <summary>The statistics StoreHardwareStatistics last wrote to the module's non-volatile memory.</summary>
        public IDictionary<string, double> StoredHardwareStatistics { get; private set; } = new Dictionary<string, double>();

        /// <summary>The file the last FPGA reprogramming loaded, by hardware id.</summary>
        public IDictionary<string, string> ProgrammedFpgaFiles { get; } = new Dictionary<string, string>();

        private string[] AssemblyNames
        {
            get { lock (m_Headers) { return m_Headers.Select(h => h.Split(',')[6]).ToArray(); } }
        }

        #region Thermometers and test points

        /// <summary>One thermometer per assembly, named after it.</summary>
        public string[] GetListOfThermometers()
        {
            return AssemblyNames;
        }

        /// <summary>The assemblies run at 40 C, each one further from the front panel 5 C warmer.</summary>
        public double GetTemperatorSensorShadowValue(string thermometerName)
        {
            int index = Array.IndexOf(AssemblyNames, thermometerName);
            if (index < 0)
            {
                throw new ArgumentException("Unknown thermometer: " + thermometerName);
            }
            return 40.0 + 5.0 * index;
        }

        /// <summary>The supply rails and each assembly's temperature.</summary>
        public IDictionary<string, double> GetAllTestPoints()
        {
            Dictionary<string, double> testPoints = new Dictionary<string, double>(sm_SupplyRails);
            foreach (string thermometer in GetListOfThermometers())
            {
                testPoints.Add(thermometer + " Temp", GetTemperatorSensorShadowValue(thermometer));
            }
            return testPoints;
        }

        public double MeasureTestPoint(string Name)
        {
            double value;
            if (!GetAllTestPoints().TryGetValue(Name, out value))
            {
                throw new ArgumentException("Unknown test point: " + Name);
            }
            return value;
        }

        #endregion

        #region Hardware statistics

        private Dictionary<string, double> CurrentStatistics()
        {
            Dictionary<string, double> statistics = new Dictionary<string, double>(m_Statistics);
            statistics["PowerOnHours"] += (DateTime.Now - m_StatisticsSince).TotalHours;
            return statistics;
        }

        public ArrayList GetHardwareStatistics()
        {
            ArrayList list = new ArrayList();
            foreach (KeyValuePair<string, double> statistic in CurrentStatistics())
            {
                list.Add(new HardwareStatistic(Name, statistic.Key, statistic.Value));
            }
            return list;
        }

        public void StoreHardwareStatistics()
        {
            StoredHardwareStatistics = CurrentStatistics();
        }

        public void DefaultHardwareStatistics(ResetHardwareStats arg)
        {
            m_Statistics = new Dictionary<string, double> { { "PowerOnHours", arg.PowerOnHours }, { "PowerCycles", arg.PowerCycles } };
            m_StatisticsSince = DateTime.Now;
        }

        #endregion

        #region FPGA

        /// <summary>Every assembly carries a reprogrammable FPGA.</summary>
        public bool IsFpgaReprogramable(int boardIndex)
        {
            return boardIndex >= 0 && boardIndex < AssemblyNames.Length;
        }

        public string GetFPGAVersionCode(int boardIndex)
        {
            return IsFpgaReprogramable(boardIndex) ? FpgaVersion : "";
        }

        public string GetFpgaFileExtension()
        {
            return "bit";
        }

        public bool FpgaReprogram(string hardwareId, string srcFile)
        {
            string[] headers;
            GetAssemblyHeader(out headers);
            if (!headers.Any(h => h.Split(',')[0] == hardwareId))
            {
                return false;
            }
            SimulatedCalFiles.CheckFpgaFile(srcFile);
            ProgrammedFpgaFiles[hardwareId] = srcFile;
            return true;
        }

        #endregion

        #region Cal files

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            return SetCalFileRangeValue(fileN, index, index + 1, new[] { value });
        }

        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            double[] values;
            bool ok = GetCalFileRangeValue(fileN, index, index + 1, out values);
            value = ok ? values[0] : 0.0;
            return ok;
        }

        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            return CalFiles.SetRange(fileN, startindex, endindex, value);
        }

        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            return CalFiles.GetRange(fileN, startindex, endindex, out value);
        }

        public void ClearCalFile(int fileN)
        {
            CalFiles.Clear(fileN);
        }

        public void WriteCalFile(int fileN)
        {
            CalFiles.Write(fileN);
        }

        public void ReadCalFile(int fileN)
        {
            CalFiles.Read(fileN);
        }

        public void ReloadCalData()
        {
            CalFiles.ReadAll();
        }

        #endregion

        #region Latches

        /// <summary>Three single-element latches and a four-element DAC table.</summary>
        private Dictionary<string, SimulatedLatch> Latches
        {
            get
            {
                if (m_Latches == null)
                {
                    m_Latches = sm_LatchNames.ToDictionary(n => n, n => new SimulatedLatch(1));
                    m_Latches.Add("DAC_TABLE", new SimulatedLatch(4));
                }
                return m_Latches;
            }
        }

        public IPimLatchAccess GetLatch(string latchName)
        {
            SimulatedLatch latch;
            return Latches.TryGetValue(latchName, out latch) ? latch : null;
        }

        public IEnumerable<string> GetSupportedLatchNames()
        {
            return Latches.Keys.ToList();
        }

        #endregion
    }
}
