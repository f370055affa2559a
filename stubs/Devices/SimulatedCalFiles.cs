// Stand-in for the cal file store the module drivers and the E6618A driver share: each cal file's working
// copy and its copy in flash, values set by name that override the cal data until the overrides are cleared
// or their cal file is loaded from flash (writing a cal file to flash stores its values with their overrides),
// and the check of an FPGA file before reprogramming.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Agilent.ObtPhysics
{
    public class SimulatedCalFiles
    {
        private readonly string[][] m_Layout;
        private readonly Dictionary<int, double[]> m_Files = new Dictionary<int, double[]>();
        private readonly Dictionary<int, double[]> m_Flash = new Dictionary<int, double[]>();
        private readonly Dictionary<string, double> m_Overrides = new Dictionary<string, double>();

        /// <param name="layout">Per cal file: its description, then the names of the values it holds.</param>
        public SimulatedCalFiles(string[][] layout)
        {
            m_Layout = layout;
        }

        /// <summary>Throws when the FPGA file to load is missing.</summary>
        public static void CheckFpgaFile(string srcFile)
        {
            if (!File.Exists(srcFile))
            {
                throw new FileNotFoundException("FPGA file not found", srcFile);
            }
        }

        /// <summary>The file grows to hold the range.</summary>
        public bool SetRange(int fileN, int startindex, int endindex, double[] value)
        {
            if (fileN < 0 || startindex < 0 || endindex < startindex || value.Length < endindex - startindex)
            {
                return false;
            }
            double[] data;
            if (!m_Files.TryGetValue(fileN, out data) || data.Length < endindex)
            {
                double[] grown = new double[endindex];
                if (data != null)
                {
                    Array.Copy(data, grown, data.Length);
                }
                m_Files[fileN] = data = grown;
            }
            Array.Copy(value, 0, data, startindex, endindex - startindex);
            return true;
        }

        /// <summary>Indexes never written read 0.</summary>
        public bool GetRange(int fileN, int startindex, int endindex, out double[] value)
        {
            value = new double[Math.Max(0, endindex - startindex)];
            if (fileN < 0 || startindex < 0 || endindex < startindex)
            {
                return false;
            }
            double[] data;
            if (m_Files.TryGetValue(fileN, out data) && startindex < data.Length)
            {
                Array.Copy(data, startindex, value, 0, Math.Min(data.Length, endindex) - startindex);
            }
            return true;
        }

        public void Clear(int fileN)
        {
            m_Files.Remove(fileN);
        }

        /// <summary>Stores the cal file, overrides of its named values included, in flash.</summary>
        public void Write(int fileN)
        {
            lock (m_Overrides)
            {
                for (int i = 1; fileN >= 0 && fileN < m_Layout.Length && i < m_Layout[fileN].Length; i++)
                {
                    SetRange(fileN, i - 1, i, new[] { GetValue(m_Layout[fileN][i]) });
                }
            }
            Copy(m_Files, m_Flash, fileN);
        }

        /// <summary>Loads the cal file from flash; the overrides of its named values go.</summary>
        public void Read(int fileN)
        {
            lock (m_Overrides)
            {
                for (int i = 1; fileN >= 0 && fileN < m_Layout.Length && i < m_Layout[fileN].Length; i++)
                {
                    m_Overrides.Remove(m_Layout[fileN][i]);
                }
            }
            Copy(m_Flash, m_Files, fileN);
        }

        /// <summary>Loads every cal file from flash.</summary>
        public void ReadAll()
        {
            foreach (int fileN in m_Files.Keys.Union(m_Flash.Keys).Union(Enumerable.Range(0, m_Layout.Length)).ToList())
            {
                Read(fileN);
            }
        }

        private static void Copy(Dictionary<int, double[]> from, Dictionary<int, double[]> to, int fileN)
        {
            double[] data;
            if (from.TryGetValue(fileN, out data))
            {
                to[fileN] = (double[])data.Clone();
            }
            else
            {
                to.Remove(fileN);
            }
        }

        public void SetValue(string name, double value)
        {
            lock (m_Overrides)
            {
                m_Overrides[name] = value;
            }
        }

        /// <summary>The override of a named value, else its value in the cal data; 0 when no cal file holds it.</summary>
        public double GetValue(string name)
        {
            lock (m_Overrides)
            {
                double value;
                if (m_Overrides.TryGetValue(name, out value))
                {
                    return value;
                }
                for (int file = 0; file < m_Layout.Length; file++)
                {
                    int index = Array.IndexOf(m_Layout[file], name, 1) - 1;
                    if (index >= 0)
                    {
                        double[] values;
                        return GetRange(file, index, index + 1, out values) ? values[0] : 0.0;
                    }
                }
                return 0.0;
            }
        }

        public void ClearOverrides()
        {
            lock (m_Overrides)
            {
                m_Overrides.Clear();
            }
        }
    }
}
