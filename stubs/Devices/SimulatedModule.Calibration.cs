// Stand-in for a module driver's named calibration values: the values the service commands set and read
// by name, held in the module's cal files (SimulatedCalFiles: working copy, flash and overrides).
using System.Collections;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        private SimulatedCalFiles m_CalFiles;

        /// <summary>Per cal file: its description, then the names of the values it holds.</summary>
        protected virtual string[][] CalFileLayout
        {
            get { return new string[0][]; }
        }

        private SimulatedCalFiles CalFiles
        {
            get { return m_CalFiles ?? (m_CalFiles = new SimulatedCalFiles(CalFileLayout)); }
        }

        public void SetValueInCalibration(string cmd, double input)
        {
            CalFiles.SetValue(cmd, input);
        }

        public double GetValueInCalibration(string cmd)
        {
            return CalFiles.GetValue(cmd);
        }

        public void ClearCalOverrides()
        {
            CalFiles.ClearOverrides();
        }

        public int GetCalFileSize(int calFileNumber)
        {
            return calFileNumber >= 0 && calFileNumber < CalFileLayout.Length ? CalFileLayout[calFileNumber].Length - 1 : 0;
        }

        public Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix)
        {
            Hashtable map = new Hashtable();
            string[][] layout = CalFileLayout;
            for (int file = 0; file < layout.Length; file++)
            {
                map[pimCalFileOffsetMinimum + file] = prefix + HardwareManager.HardwareNamePrefixSeparator + layout[file][0];
            }
            return map;
        }

        public List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix)
        {
            List<int> ids = new List<int>();
            for (int file = 0; file < CalFileLayout.Length; file++)
            {
                ids.Add(pimCalFileOffsetMinimum + file);
            }
            return ids;
        }
    }
}
