// Stand-in for the E6618A multiport adapter (MPA) driver's interfaces and data types
// (namespace Agilent.ObtPhysics.Mpa), as MpaProxy calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.ObtPhysics.Mpa
{
    /// <summary>Preamplifier setting of an MPA receive path.</summary>
    public enum MpaPreampLevel
    {
        LowNoise_Preamp
    }

    /// <summary>A transmit setting asked of the MPA.</summary>
    public class MpaTxUserSetting
    {
    }

    /// <summary>The MPA's transmit correction for a setting.</summary>
    public class MpaTxResult
    {
        public double[] RfFlatnessFreqTable { get; set; }

        public double[] RfFlatnessLossTable { get; set; }

        /// <summary>No correction: empty flatness tables.</summary>
        public void SetToDefaults(MpaTxUserSetting setting)
        {
            RfFlatnessFreqTable = new double[0];
            RfFlatnessLossTable = new double[0];
        }
    }

    /// <summary>An error the driver found while initializing the adapter.</summary>
    public class ConstructionError
    {
        public ConstructionError(ReportEnumType whichReport, string message)
        {
            WhichReport = whichReport;
            Message = message;
        }

        public ReportEnumType WhichReport { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>One latch of the adapter.</summary>
    public interface IDiagLatchAccess
    {
        bool Lock { get; set; }
        int NumberOfElements { get; }
        bool ContinuousDataStream { get; }
        ulong Value { get; }
        bool Set(ulong value);
        bool Set(ulong[] buffer);
        bool Get(ulong[] buffer);
    }

    /// <summary>The multiport adapter as the physics uses it.</summary>
    public interface IMpa
    {
        bool IsOpen { get; }
        void SetupTx(MpaTxResult[] steps);
        void SetupTx(MpaTxResult step);
        void GetTxCorrection(MpaTxUserSetting mpaTxUserSetting, out MpaTxResult mpaTxResult);
        void SwTddTriggerState(bool tx);
        void SetupRx(int[] sigInput, MpaPreampLevel[] preampLevel);
        void SetupRx(int sigInput, MpaPreampLevel preampLevel);
        void SetupRxWithTrigger(int[] sigInput, MpaPreampLevel[] preampLevel, double[] frequency, double[] triggerLevels);
        void SetupRxWithTrigger(int sigInput, MpaPreampLevel preampLevel, double frequency, double triggerLevel);
        double GetRxCorrection(double frequency, int inputPort, MpaPreampLevel preampLevel);
        bool GetRxPreampAutoRange(double cf, ref double rmsPower, ref double peak2avg, ref double mixerOffset, out MpaPreampLevel preampLevel);
        void GetRxPreampAutoRange(double cf, double inputPower, out MpaPreampLevel preampLevel);
        void GetRxRfFlatnessTable(double freq, int inputPath, MpaPreampLevel preampLevel, out double[] freqTable, out double[] lossTable);
        double GetDanl(double freqHz, double inputPowerdBm);
        bool TxTempCompOn { get; set; }
        bool RxTempCompOn { get; set; }
        void UpdateTxTemperature();
        int LoopbackPort { get; set; }
        void UpdateRxTemperature();
        double ReadPowerDetector(int port, double frequency);
        int LatchDebugLevel { set; }
        void SetValueInCalibration(string cmd, double input);
        double GetValueInCalibration(string cmd);
        void ClearCalOverrides();
        string GetAlignmentFileHistoryName();
    }

    /// <summary>The driver's adapter instance: opening, initialization and its EEPROM, cal files, latches and FPGA.</summary>
    public interface IMpaInitialize : IMpa
    {
        uint UsbID { get; }
        string SerialNumber { get; }
        bool Open(uint usbID, string serialNumber);
        void Close();
        bool Initialize();
        List<ConstructionError> ConstructionErrorList { get; }
        Hashtable UsbDeviceInfo { get; }
        Guid UsbDeviceInfoGUID { get; }
        bool SetAssemblyHeader(string headerString);
        bool GetAssemblyHeader(out string headerString);
        string AssemblyHeaderName { get; }
        bool SetChassisID(ushort usbID, string serialNumber, string description);
        void WriteEECalFileDirect(int fileN, int[] newData);
        void WriteCalFile(int fileN);
        void ReadEECalFileDirect(int fileN, out int[] newData);
        void ReadCalFile(int fileN);
        bool IsFpgaReprogramable();
        void FpgaReprogram(string srcFile);
        ushort GetFPGAVersionCode();
        string GetFpgaFileExtension();
        IDiagLatchAccess GetLatch(string latchName);
        IEnumerable<int> GetSupportedCalFiles();
        IEnumerable<string> GetSupportedLatchNames(bool all);
        bool SetCalFileValue(int fileN, int index, double value);
        bool GetCalFileValue(int fileN, int index, ref double value);
    }
}
