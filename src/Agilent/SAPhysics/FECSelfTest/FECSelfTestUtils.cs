using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Agilent.SAPhysics.FECSelfTest
{
    /// <summary>
    /// Following are helper functions that have been put together to assist in 
    /// testing of FEC. Following class encapsulates 
    /// 1) FEC test log file name. 
    /// 2) Method to check measured value against the limits and to compose the string for the log file
    /// </summary>
    public class FECSelfTestUtils
    {
        /// <summary>
        /// An existing log file larger than this (64,000,000 bytes, about 61 MiB) is deleted before
        /// the log is reopened.
        /// </summary>
        private long FECSelfTestLogLimitInByte = 64000000;
        private StreamWriter m_StreamWriter = null;
        private StreamWriter m_CurrentResultWriter = null;
        StringBuilder m_ResultSb;
        private string m_instanceName = "TRX1";
        private string m_serialNumber = "";

        public FECSelfTestUtils(string instanceName, string serialNumber)
        {
            m_instanceName = instanceName;
            m_serialNumber = serialNumber;
            m_ResultSb = new StringBuilder();
        }

        /// <summary>
        /// Initialize the test instrument for running FEC self tests.
        /// </summary>
        public void Init()
        {
        }

        public bool OpenLogFile()
        {
            bool retVal = false;
            // Opening happens only once: while the log is open, later calls return true without
            // touching files or adding another begin banner. The header writers rely on this and
            // call it every time.
            if (!Equals(m_StreamWriter, null))
            {
                return true;
            }
            string fileName = "";
            string currentResultFileName = "";
            // Create file name
            string hardwareType = HADS.HardwareFactory.Instance.HardwareManager.m_HWConstructInfo.InstrumentModelNumber;
            // For these two models, file names carry the model and serial number. For other
            // hardware they carry the serial number and instance name.
            if (hardwareType == "M9420A" ||
                hardwareType == "M9421A")
            {
                var instanceNumber = HADS.HardwareFactory.Instance.HardwareManager.GetSource().GetZeroIndexModuleNumber().ToString();

                // M942X
                if (Directory.Exists(@"C:\ProgramData\Keysight\X-Series Instrument"))
                {
                    fileName = Path.Combine(
                                @"C:\ProgramData\Keysight\X-Series Instrument\",
                                string.Format(@"_FECSelfTestLog_{0}_{1}.rtf", hardwareType, m_serialNumber));
                    currentResultFileName = Path.Combine(
                            @"C:\ProgramData\Keysight\X-Series Instrument\",
                            string.Format(@"_FECSelfTestCurrentResult_{0}_{1}.txt", hardwareType, m_serialNumber));

                }
                else
                {
                    fileName = Path.Combine(
                                Path.GetDirectoryName((new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath),
                                string.Format(@"_FECSelfTestLog_{0}_{1}.rtf", hardwareType, m_serialNumber));
                    currentResultFileName = Path.Combine(
                            Path.GetDirectoryName((new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath),
                            string.Format(@"_FECSelfTestCurrentResult_{0}_{1}.txt", hardwareType, m_serialNumber));
                }

            }
            else
            {
                // for SLA
                if (Directory.Exists(@"E:\Agilent\Instrument"))
                {
                    fileName = Path.Combine(
                                @"E:\Agilent\Instrument\",
                                string.Format(@"_FECSelfTestLog_{0}_{1}.rtf", m_serialNumber, m_instanceName));
                }
                else
                {
                    fileName = Path.Combine(
                                Path.GetDirectoryName((new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath),
                                string.Format(@"_FECSelfTestLog_{0}.rtf", m_instanceName));
                }

                // Current result file contains current FEC test result, 
                // which will be displayed on the GUI.
                if (Directory.Exists(@"E:\Agilent\Instrument"))
                {
                    currentResultFileName = Path.Combine(
                            @"E:\Agilent\Instrument\", string.Format(@"_FECSelfTestCurrentResult_{0}.txt", m_instanceName));
                }
                else
                {
                    currentResultFileName = Path.Combine(
                            Path.GetDirectoryName((new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath),
                            string.Format(@"_FECSelfTestCurrentResult_{0}.txt", m_serialNumber));
                }

            }

            // Check to see if existing log file file is too big to be enclosed in GUI. In which case we would just delete the file.
            FileInfo fi = new FileInfo(fileName);
            if (fi != null)
            {
                // Only the main log is size-capped. The current result file is not checked here.
                if (fi.Exists && fi.Length > FECSelfTestLogLimitInByte)
                {
                    // Delete the file. 
                    fi.Delete();
                }
            }

            // OPen File to be used by FEC self test for logging internal FEC self test measurement performance. 
            m_CurrentResultWriter = new StreamWriter(currentResultFileName, true); // Will get rid of the file as soon as GUI reads. 
            // The current result writer is opened first. If the log writer then fails, it is
            // closed and reset, so the state stays "nothing open" and a later call can retry. The
            // exception still propagates.
            try
            {
                m_StreamWriter = new StreamWriter(fileName, true);
            }
            catch
            {
                m_CurrentResultWriter.Close();
                m_CurrentResultWriter = null;
                throw;
            }
            retVal = true;
            // Write to current result
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendFormat("Test Begins at: {0}", System.DateTime.Now.ToString());
            sb.AppendLine("");
            // The banner goes only into the buffer. Nothing reaches disk until
            // WriteCurrentTestResultString.
            m_ResultSb.Append(sb);

            return retVal;
        }

        public void WriteHeader(string header)
        {
            // Can throw if the log files cannot be opened.
            OpenLogFile();

            // Write to current result
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("________________________________________________________________");

            sb.AppendFormat("Test for {0}:\n", header);
            sb.AppendLine("");
            sb.AppendLine("Name,                             MeasValue,      ValidRange,    Result");
            m_ResultSb.Append(sb);
        }

        public void WriteSpacialHeader(string header, string title)
        {
            OpenLogFile();

            // Write to current result
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("________________________________________________________________");

            sb.AppendFormat("Test for {0}:\n", header);
            // The title is left-aligned in 24 characters. This line ends with "\n" rather than the
            // AppendLine newline.
            sb.AppendFormat("{0, -24}, MeasValue,      ValidRange,    Result\n", title);
            m_ResultSb.Append(sb);
        }

        /// <summary>
        /// Close the open log and current result file. 
        /// </summary>
        public void CloseLogFile()
        {
            // Both writers are guarded by m_StreamWriter alone, which holds because OpenLogFile
            // sets both or neither. Buffered text that was never written is discarded here.
            if (!Equals(m_StreamWriter, null))
            {
                m_StreamWriter.Flush();
                m_StreamWriter.Close();
                // don't forget clear the result string buffer
                m_ResultSb.Clear();
                m_StreamWriter = null;

                m_CurrentResultWriter.Flush();
                m_CurrentResultWriter.Close();
                m_CurrentResultWriter = null;
            }
        }

        /// <summary>
        /// Returns true when the check fails, not when it passes. Example: measValue 2.0,
        /// lowerLimit 3.0 appends a line ending "Fail" and returns true. A NaN measValue always
        /// fails.
        /// </summary>
        public bool CheckLowerLimit(string name, double measValue, double lowerLimit)
        {
            bool retVal = false;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0,-20}, {1,10:0.0},         >= {2,-8:0.0},", name, measValue, lowerLimit);
            if (measValue >= lowerLimit)
                sb.Append("  Pass");
            else
            {
                sb.Append("  Fail");
                retVal = true;
            }
            m_ResultSb.AppendLine(sb.ToString());
            return retVal;
        }

        /// <summary>
        /// Both limits are inclusive: with limits 1.0 and 5.0, the value 5.0 passes. A NaN
        /// measValue fails because both comparisons are false. Returns true on failure.
        /// </summary>
        public bool CheckLimit(string name, double measValue, double lowerLimit, double upperLimit)
        {
            bool retVal = false;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0,-20}, {1,10:0.0}, {2,10:0.0} - ", name, measValue, lowerLimit);
            sb.AppendFormat("{0,-8:0.0},  ", upperLimit);
            if (measValue >= lowerLimit && measValue <= upperLimit)
            {
                sb.Append("Pass");
            }
            else
            {
                sb.Append("Fail");
                retVal = true;
            }
            m_ResultSb.AppendLine(sb.ToString());
            return retVal;
        }

        public void WriteLine(string msg)
        {
            m_ResultSb.AppendLine(msg);
        }

        /// <summary>
        /// Holds only text not yet written out; it is empty right after
        /// WriteCurrentTestResultString.
        /// </summary>
        public string GetTestResultString()
        {
            return m_ResultSb.ToString();
        }

        public void WriteCurrentTestResultString()
        {
            // With no log open, nothing is written and the buffer is kept.
            if (m_StreamWriter == null)
            {
                return;
            }

            // Write out both final log file and current execution log file. 
            m_StreamWriter.Write(m_ResultSb.ToString());
            m_StreamWriter.Flush();
            // Both files receive the same text. The buffer is cleared afterwards so the next call
            // does not write it again.
            m_CurrentResultWriter.Write(m_ResultSb.ToString());
            m_CurrentResultWriter.Flush();

            // Clear string. 
            m_ResultSb.Clear();
        }

        public void ClearTestResultString()
        {
            m_ResultSb.Clear();
        }
    }
}
