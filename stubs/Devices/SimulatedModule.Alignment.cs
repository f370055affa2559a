// Stand-in for the module drivers' alignments: a simulated module offers a few alignments (id, name, group,
// setup number, how long and over how many degrees a run stays valid), runs them on request and keeps the
// time and the reading of its thermometer at each one's last successful run.
using System;
using System.Collections.Generic;
using System.IO;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        private const double NoTemperature = -999.0;

        private readonly Dictionary<int, KeyValuePair<DateTime, double>> m_LastAlignmentRuns = new Dictionary<int, KeyValuePair<DateTime, double>>();
        private AlignmentInstanceInformation[] m_Alignments;

        /// <summary>A fault that makes every alignment of the module fail.</summary>
        public bool AlignmentFault { get; set; }

        /// <summary>The alignments the module offers, in the order the driver lists them.</summary>
        protected virtual AlignmentInstanceInformation[] CreateAlignments()
        {
            return new AlignmentInstanceInformation[0];
        }

        protected static AlignmentInstanceInformation Alignment(int id, string name, string group, int setup, bool factoryOnly,
            double validDegC, double validHours, int thermometerIndex)
        {
            return new AlignmentInstanceInformation
            {
                AlignmentID = id, AlignmentName = name, AlignmentGroup = group, Setup = setup, IsAlignNowAll = !factoryOnly,
                IsFactoryOnly = factoryOnly, ValidTemperatureChange = validDegC, ValidTimeChange = TimeSpan.FromHours(validHours),
                RefTemperatureIndex = thermometerIndex
            };
        }

        private AlignmentInstanceInformation[] Alignments
        {
            get { return m_Alignments ?? (m_Alignments = CreateAlignments()); }
        }

        public IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly)
        {
            Dictionary<int, AlignmentInstanceInformation> alignments = new Dictionary<int, AlignmentInstanceInformation>();
            foreach (AlignmentInstanceInformation alignment in Alignments)
            {
                if (!userOnly || !alignment.IsFactoryOnly)
                {
                    alignments.Add(alignment.AlignmentID, alignment);
                }
            }
            return alignments;
        }

        public IDictionary<int, string> GetAlignments(bool userOnly)
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (KeyValuePair<int, AlignmentInstanceInformation> alignment in GetAlignmentInfos(userOnly))
            {
                names.Add(alignment.Key, alignment.Value.AlignmentName);
            }
            return names;
        }

        /// <summary>The history file, a full path in the machine's temporary folder.</summary>
        public string GetAlignmentFileHistoryName()
        {
            return Path.Combine(Path.GetTempPath(), ModelName + "_" + SerialNumber + "_alignHistoryData.dat");
        }

        public bool RunSingleAlignment(int calId, int setup)
        {
            AlignmentInstanceInformation alignment;
            if (AlignmentFault || !GetAlignmentInfos(false).TryGetValue(calId, out alignment))
            {
                return false;
            }
            double temperature = GetTemperatorSensorShadowValue(GetListOfThermometers()[alignment.RefTemperatureIndex]);
            lock (m_LastAlignmentRuns)
            {
                m_LastAlignmentRuns[calId] = new KeyValuePair<DateTime, double>(DateTime.Now, temperature);
            }
            return true;
        }

        /// <summary>Time and thermometer reading of the last successful run; never run: DateTime.MinValue and -999.</summary>
        public void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time)
        {
            KeyValuePair<DateTime, double> run;
            lock (m_LastAlignmentRuns)
            {
                if (!m_LastAlignmentRuns.TryGetValue(calId, out run))
                {
                    run = new KeyValuePair<DateTime, double>(DateTime.MinValue, NoTemperature);
                }
            }
            time = run.Key;
            temperature = run.Value;
        }
    }
}
