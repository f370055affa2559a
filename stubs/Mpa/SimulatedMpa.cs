// Stand-in for the E6618A multiport adapter driver instance (IMpaInitialize). It opens only for an
// adapter plugged in on the simulated USB bus, and keeps the adapter's memory (EEPROM header, cal files,
// latches, FPGA, corrections). All but the latches is kept per serial number, so an adapter unplugged and
// plugged again shows what was written to its EEPROM and flash.
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.ObtPhysics.Simulation;

namespace Agilent.ObtPhysics.Mpa
{
    public class SimulatedMpa : IMpaInitialize
    {
        /// <summary>Cal files the adapter holds: the MPA range of the alignment data.</summary>
        public const int FirstCalFile = 5500;
        public const int LastCalFile = 5999;

        private const ushort FpgaVersion = 0x1203;
        private static readonly string[] sm_LatchNames = { "LoopbackSwitch", "RxPreamp", "TxPortSelect", "RxPortSelect" };

        /// <summary>What the adapter keeps when it is unplugged.</summary>
        private class Memory
        {
            public string AssemblyHeader;
            public readonly SimulatedCalFiles CalFiles = new SimulatedCalFiles(new string[0][]);
            public readonly Dictionary<int, int[]> Eeprom = new Dictionary<int, int[]>();
        }

        private static readonly Dictionary<string, Memory> sm_Memories = new Dictionary<string, Memory>();

        private Memory m_Memory;
        private readonly Dictionary<string, SimulatedLatch> m_Latches = new Dictionary<string, SimulatedLatch>();
        private Guid m_UsbDeviceInfoGUID = Guid.Empty;
        private double m_Temperature = 35.0;

        public uint UsbID { get; private set; }
        public string SerialNumber { get; private set; }
        public bool IsOpen { get; private set; }
        public List<ConstructionError> ConstructionErrorList { get; } = new List<ConstructionError>();

        public double CompensationTemperature { get; private set; }

        public bool Open(uint usbID, string serialNumber)
        {
            if (usbID != MpaConfigManager.E6618AUsbID || !SimulatedUsbBus.IsPlugged(SimulatedUsbBus.E6618AVendorProduct, serialNumber))
            {
                return false;
            }
            lock (sm_Memories)
            {
                if (!sm_Memories.TryGetValue(serialNumber, out m_Memory))
                {
                    sm_Memories[serialNumber] = m_Memory = new Memory();
                    m_Memory.AssemblyHeader = "98,A.01,E6618A," + serialNumber + ",0,,Multiport Adapter,-,-";
                }
            }
            foreach (string name in sm_LatchNames)
            {
                m_Latches["RFIO8 " + name] = new SimulatedLatch(1);
            }
            UsbID = usbID;
            SerialNumber = serialNumber;
            m_UsbDeviceInfoGUID = Guid.NewGuid();
            IsOpen = true;
            return true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public bool Initialize()
        {
            LoopbackPort = 0;
            TxTempCompOn = true;
            RxTempCompOn = true;
            return IsOpen;
        }

        public Hashtable UsbDeviceInfo
        {
            get { return new Hashtable { { "UsbID", UsbID } }; }
        }

        public Guid UsbDeviceInfoGUID
        {
            get { return m_UsbDeviceInfoGUID; }
        }

        #region EEPROM, cal files, FPGA, latches

        public bool SetAssemblyHeader(string headerString)
        {
            m_Memory.AssemblyHeader = headerString;
            return true;
        }

        public bool GetAssemblyHeader(out string headerString)
        {
            headerString = m_Memory.AssemblyHeader;
            return true;
        }

        public string AssemblyHeaderName
        {
            get { return "E6618A"; }
        }

        public bool SetChassisID(ushort usbID, string serialNumber, string description)
        {
            return true;
        }

        public void WriteEECalFileDirect(int fileN, int[] newData)
        {
            m_Memory.Eeprom[fileN] = (int[])newData.Clone();
        }

        public void ReadEECalFileDirect(int fileN, out int[] newData)
        {
            int[] data;
            newData = m_Memory.Eeprom.TryGetValue(fileN, out data) ? (int[])data.Clone() : new int[0];
        }

        /// <summary>Stores the cal file in the adapter's flash.</summary>
        public void WriteCalFile(int fileN)
        {
            m_Memory.CalFiles.Write(fileN);
        }

        /// <summary>Reloads the cal file from the adapter's flash.</summary>
        public void ReadCalFile(int fileN)
        {
            m_Memory.CalFiles.Read(fileN);
        }

        public IEnumerable<int> GetSupportedCalFiles()
        {
            List<int> files = new List<int>();
            for (int file = FirstCalFile; file <= LastCalFile; file++)
            {
                files.Add(file);
            }
            return files;
        }

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            return fileN >= FirstCalFile && fileN <= LastCalFile && m_Memory.CalFiles.SetRange(fileN, index, index + 1, new[] { value });
        }

        public bool GetCalFileValue(int fileN, int index, ref double value)
        {
            double[] values;
            if (fileN < FirstCalFile || fileN > LastCalFile || !m_Memory.CalFiles.GetRange(fileN, index, index + 1, out values))
            {
                return false;
            }
            value = values[0];
            return true;
        }

        public bool IsFpgaReprogramable()
        {
            return true;
        }

        public void FpgaReprogram(string srcFile)
        {
            SimulatedCalFiles.CheckFpgaFile(srcFile);
        }

        public ushort GetFPGAVersionCode()
        {
            return FpgaVersion;
        }

        public string GetFpgaFileExtension()
        {
            return "bit";
        }

        public IDiagLatchAccess GetLatch(string latchName)
        {
            SimulatedLatch latch;
            return m_Latches.TryGetValue(latchName, out latch) ? latch : null;
        }

        /// <summary>The latch names without the "RFIO8 " prefix that GetLatch expects.</summary>
        public IEnumerable<string> GetSupportedLatchNames(bool all)
        {
            return sm_LatchNames;
        }

        #endregion

        #region IMpa

        public void SetupTx(MpaTxResult[] steps)
        {
        }

        public void SetupTx(MpaTxResult step)
        {
        }

        /// <summary>The transmit flatness: a loss rising from 0.5 dB at 1 MHz to 2 dB at 6 GHz.</summary>
        public void GetTxCorrection(MpaTxUserSetting mpaTxUserSetting, out MpaTxResult mpaTxResult)
        {
            mpaTxResult = new MpaTxResult();
            mpaTxResult.RfFlatnessFreqTable = new double[] { 1e6, 6e9 };
            mpaTxResult.RfFlatnessLossTable = new double[] { 0.5, 2.0 };
        }

        public void SwTddTriggerState(bool tx)
        {
        }

        public void SetupRx(int[] sigInput, MpaPreampLevel[] preampLevel)
        {
        }

        public void SetupRx(int sigInput, MpaPreampLevel preampLevel)
        {
        }

        public void SetupRxWithTrigger(int[] sigInput, MpaPreampLevel[] preampLevel, double[] frequency, double[] triggerLevels)
        {
        }

        public void SetupRxWithTrigger(int sigInput, MpaPreampLevel preampLevel, double frequency, double triggerLevel)
        {
        }

        /// <summary>Receive path loss in dB: 1 dB plus 0.25 dB per GHz, plus 0.1 dB per port, temperature compensated when on.</summary>
        public double GetRxCorrection(double frequency, int inputPort, MpaPreampLevel preampLevel)
        {
            double loss = 1.0 + 0.25 * frequency / 1e9 + 0.1 * inputPort;
            return RxTempCompOn ? loss + 0.01 * (CompensationTemperature - 25.0) : loss;
        }

        public bool GetRxPreampAutoRange(double cf, ref double rmsPower, ref double peak2avg, ref double mixerOffset, out MpaPreampLevel preampLevel)
        {
            preampLevel = MpaPreampLevel.LowNoise_Preamp;
            return true;
        }

        public void GetRxPreampAutoRange(double cf, double inputPower, out MpaPreampLevel preampLevel)
        {
            preampLevel = MpaPreampLevel.LowNoise_Preamp;
        }

        public void GetRxRfFlatnessTable(double freq, int inputPath, MpaPreampLevel preampLevel, out double[] freqTable, out double[] lossTable)
        {
            freqTable = new double[] { 1e7, 3e9, 6e9 };
            lossTable = new double[freqTable.Length];
            for (int i = 0; i < freqTable.Length; i++)
            {
                lossTable[i] = GetRxCorrection(freqTable[i], inputPath, preampLevel);
            }
        }

        /// <summary>Displayed average noise level in dBm/Hz: -163 dBm/Hz plus 1 dB per GHz, 10 dB worse above -20 dBm input.</summary>
        public double GetDanl(double freqHz, double inputPowerdBm)
        {
            return -163.0 + freqHz / 1e9 + (inputPowerdBm > -20.0 ? 10.0 : 0.0);
        }

        public bool TxTempCompOn { get; set; } = true;

        public bool RxTempCompOn { get; set; } = true;

        public void UpdateTxTemperature()
        {
            CompensationTemperature = m_Temperature;
        }

        public void UpdateRxTemperature()
        {
            CompensationTemperature = m_Temperature;
        }

        public int LoopbackPort { get; set; }

        /// <summary>The power detector of a port reads the simulated source's output at that frequency.</summary>
        public double ReadPowerDetector(int port, double frequency)
        {
            return SimulatedInstrument.SourcePowerAt(frequency);
        }

        public int LatchDebugLevel
        {
            set { }
        }

        public void SetValueInCalibration(string cmd, double input)
        {
            m_Memory.CalFiles.SetValue(cmd, input);
        }

        public double GetValueInCalibration(string cmd)
        {
            return m_Memory.CalFiles.GetValue(cmd);
        }

        public void ClearCalOverrides()
        {
            m_Memory.CalFiles.ClearOverrides();
        }

        public string GetAlignmentFileHistoryName()
        {
            return "AlignmentHistory_E6618A.txt";
        }

        #endregion
    }

    /// <summary>A latch of the simulated adapter: its elements as written, and its lock state.</summary>
    public class SimulatedLatch : IDiagLatchAccess, IPimLatchAccess
    {
        private readonly ulong[] m_Elements;

        public SimulatedLatch(int numberOfElements)
        {
            m_Elements = new ulong[numberOfElements];
        }

        public bool Lock { get; set; }

        public int NumberOfElements
        {
            get { return m_Elements.Length; }
        }

        public bool ContinuousDataStream
        {
            get { return false; }
        }

        public ulong Value
        {
            get { return m_Elements[0]; }
        }

        public bool Set(ulong value)
        {
            m_Elements[0] = value;
            return true;
        }

        public bool Set(ulong[] buffer)
        {
            Array.Copy(buffer, m_Elements, Math.Min(buffer.Length, m_Elements.Length));
            return true;
        }

        public bool Get(ulong[] buffer)
        {
            Array.Copy(m_Elements, buffer, Math.Min(buffer.Length, m_Elements.Length));
            return true;
        }
    }
}
