// Stand-in for a module driver's calibration: named calibration values kept in cal files (tables of
// values), a working copy in memory and a copy in flash. A value set from outside overrides the cal
// data until the overrides are cleared or the cal file is loaded from flash; writing a cal file to
// flash stores its values with their overrides.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        private readonly Dictionary<string, double> m_CalOverrides = new Dictionary<string, double>();
        private double[][] m_CalFiles;
        private double[][] m_StoredCalFiles;

        /// <summary>Per cal file: its description, then the names of the values it holds.</summary>
        protected virtual string[][] CalFileLayout
        {
            get { return new string[0][]; }
        }

        private double[][] CalFiles
        {
            get
            {
                if (m_CalFiles == null)
                {
                    m_StoredCalFiles = Array.ConvertAll(CalFileLayout, names => new double[names.Length - 1]);
                    m_CalFiles = Array.ConvertAll(m_StoredCalFiles, file => (double[])file.Clone());
                }
                return m_CalFiles;
            }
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
                return FindCalValue(cmd, out file, out index) ? CalFiles[file][index] : 0.0;
            }
        }

        public void ClearCalOverrides()
        {
            lock (m_CalOverrides)
            {
                m_CalOverrides.Clear();
            }
        }

        public int GetCalFileSize(int calFileNumber)
        {
            lock (m_CalOverrides)
            {
                return calFileNumber >= 0 && calFileNumber < CalFiles.Length ? CalFiles[calFileNumber].Length : 0;
            }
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

        /// <summary>Loads the cal file from flash; the overrides of its values go.</summary>
        public void ReadCalFile(int fileN)
        {
            lock (m_CalOverrides)
            {
                CalFiles[fileN] = (double[])m_StoredCalFiles[fileN].Clone();
                for (int i = 1; i < CalFileLayout[fileN].Length; i++)
                {
                    m_CalOverrides.Remove(CalFileLayout[fileN][i]);
                }
            }
        }

        /// <summary>Stores the cal file's values, overrides included, in flash.</summary>
        public void WriteCalFile(int fileN)
        {
            lock (m_CalOverrides)
            {
                for (int i = 0; i < CalFiles[fileN].Length; i++)
                {
                    CalFiles[fileN][i] = GetValueInCalibration(CalFileLayout[fileN][i + 1]);
                }
                m_StoredCalFiles[fileN] = (double[])CalFiles[fileN].Clone();
            }
        }

        public void ReloadCalData()
        {
            for (int file = 0; file < CalFileLayout.Length; file++)
            {
                ReadCalFile(file);
            }
        }
    }
}
