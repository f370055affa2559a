// Stand-in for a module driver's named calibration values: the values the service commands set and read
// by name, held in the module's cal files (see SimulatedModule.Diag.cs for the working copy and flash).
// A value set from outside overrides the cal data until the overrides are cleared or its cal file is
// loaded from flash; writing a cal file to flash stores its values with their overrides.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        private readonly Dictionary<string, double> m_CalOverrides = new Dictionary<string, double>();

        /// <summary>Per cal file: its description, then the names of the values it holds.</summary>
        protected virtual string[][] CalFileLayout
        {
            get { return new string[0][]; }
        }

        /// <summary>Cal file and index of a named value; false when no cal file holds it.</summary>
        private bool FindCalValue(string name, out int file, out int index)
        {
            string[][] layout = CalFileLayout;
            for (file = 0; file < layout.Length; file++)
            {
                index = Array.IndexOf(layout[file], name, 1) - 1;
                if (index >= 0)
                {
                    return true;
                }
            }
            index = -1;
            return false;
        }

        public void SetValueInCalibration(string cmd, double input)
        {
            lock (m_CalOverrides)
            {
                m_CalOverrides[cmd] = input;
            }
        }

        public double GetValueInCalibration(string cmd)
        {
            lock (m_CalOverrides)
            {
                double value;
                int file, index;
                if (m_CalOverrides.TryGetValue(cmd, out value))
                {
                    return value;
                }
                return FindCalValue(cmd, out file, out index) && GetCalFileValue(file, index, out value) ? value : 0.0;
            }
        }

        public void ClearCalOverrides()
        {
            lock (m_CalOverrides)
            {
                m_CalOverrides.Clear();
            }
        }

        /// <summary>Folds the overrides of a cal file's named values into its working copy.</summary>
        private void ApplyCalOverrides(int fileN)
        {
            lock (m_CalOverrides)
            {
                for (int i = 1; fileN >= 0 && fileN < CalFileLayout.Length && i < CalFileLayout[fileN].Length; i++)
                {
                    SetCalFileValue(fileN, i - 1, GetValueInCalibration(CalFileLayout[fileN][i]));
                }
            }
        }

        /// <summary>Drops the overrides of a cal file's named values.</summary>
        private void DropCalOverrides(int fileN)
        {
            lock (m_CalOverrides)
            {
                for (int i = 1; fileN >= 0 && fileN < CalFileLayout.Length && i < CalFileLayout[fileN].Length; i++)
                {
                    m_CalOverrides.Remove(CalFileLayout[fileN][i]);
                }
            }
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
