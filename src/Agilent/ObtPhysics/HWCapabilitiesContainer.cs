/*
 * Keeps the hardware capability values the modules report at construction, along with per-path
 * digital IF and trigger capabilities, and hands them to callers mostly as Hashtables. Digital IF
 * containers are keyed by name, so a later add with the same name replaces the earlier one.
 * Trigger containers keep their add order and are looked up by name or index. Several getters
 * return new empty tables or fixed values. USB device information comes from a process-wide
 * singleton whose dictionary is guarded by a lock, and readers get a snapshot copy.
 */
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.ObtPhysics
{
    /// <summary>The hardware capabilities the modules report at construction.</summary>
    public partial class HWCapabilitiesContainer
    {
        /// <summary>
        /// Keyed by each container's Name, so the Dictionary indexer throws ArgumentNullException
        /// if Name is null.
        /// </summary>
        private readonly Dictionary<string, DifCapabilitiesContainer> m_DifCapabilities = new Dictionary<string, DifCapabilitiesContainer>();
        /// <summary>
        /// A list rather than a dictionary: it keeps add order for index lookups and accepts
        /// several containers with the same Name.
        /// </summary>
        private readonly List<TriggerCapabilitiesContainer> m_TriggerCapabilities = new List<TriggerCapabilitiesContainer>();

        public double MinFreq { get; set; }
        public double MaxFreq { get; set; }
        public double FreqStep { get; set; }
        public double MinExtRefFreq { get; set; }
        public double MaxExtRefFreq { get; set; }
        public double MinMechAtten { get; set; }
        public double MaxMechAtten { get; set; }
        public double MechAttenStep { get; set; }
        public double MaxRFInputLevel { get; set; }
        public double EAttenMaxFreq { get; set; }
        public double ElecAttenMinInDB { get; set; }
        public double ElecAttenMaxInDB { get; set; }
        public double ElecAttenStepInDB { get; set; }
        public double MinRFPreampFreq { get; set; }
        public double MaxRFPreampFreq { get; set; }
        public double MinRFPreampGain { get; set; }
        public double MaxRFPreampGain { get; set; }
        public double RFPreampGainStep { get; set; }
        public double MaxRFPreampLevel { get; set; }
        public double MaxUWPreampFreq { get; set; }
        public double MinUWPreampGain { get; set; }
        public double MaxUWPreampGain { get; set; }
        public double UWPreampGainStep { get; set; }
        public double MinRbw { get; set; }
        public double MaxRbw { get; set; }
        public double MinIFBWGaussian { get; set; }
        public double MinIFBWFlat { get; set; }
        public double MaxIFBWGaussian { get; set; }
        public double MaxIFBWFlat { get; set; }
        public double MinVbw { get; set; }
        public double MaxVbw { get; set; }
        public double MinIFGain { get; set; }
        public double MaxIFGain { get; set; }
        public double IFGainStep { get; set; }
        public double MinInternalTGOutputLevel { get; set; }
        public double MaxInternalTGOutputLevel { get; set; }
        public double MinInternalTGAtten { get; set; }
        public double MaxInternalTGAtten { get; set; }
        public double MinInternalTGFreq { get; set; }
        public double MaxInternalTGFreq { get; set; }
        public double MinInternalTGSweepTime { get; set; }
        public double MaxInternalTGSweepTime { get; set; }
        public double MinInternalTGDACValue { get; set; }
        public double MaxInternalTGDACValue { get; set; }
        public double TGCutOffPoint { get; set; }
        public double LOOverSweptLimitFreq { get; set; }
        public double RFInputImpedance { get; set; }
        public double MinAutoFeGain { get; set; }
        public double MaxAutoFeGain { get; set; }
        public double AutoFeGainStep { get; set; }

        public bool ExtRefAutoSense { get; set; }
        public bool ElecAttenPresent { get; set; }
        public bool RFPreampPresent { get; set; }
        public bool UWPreampPresent { get; set; }
        public bool PreselectorBypass { get; set; }
        public bool LowBandSwitchBypass { get; set; }
        public bool RFPreselectorHWPresent { get; set; }
        public bool AcqPlayback { get; set; }
        public bool InternalTGState { get; set; }
        public bool InternalTGRFOn { get; set; }
        public bool DCInputCoupling { get; set; }
        public bool ACInputCoupling { get; set; }
        public bool TGPresent { get; set; }
        public bool NoiseCorrectionCapability { get; set; }
        public bool PreselectorPresent { get; set; }
        public bool AuxIFOutPresent { get; set; }
        public bool AnalogOutPresent { get; set; }
        public bool SVideoOnlyAvailable { get; set; }
        public bool Trigger2Present { get; set; }
        public bool MechAttenPresent { get; set; }
        public bool RFIOControlPresent { get; set; }
        public bool ExternalMixingSupported { get; set; }
        public bool ChirpSweepEnabled { get; set; }
        public bool FastPowerEnabled { get; set; }
        public bool AutoFeGainModePresent { get; set; }
        public bool AutoRfRangePresent { get; set; }
        public bool PxiTriggerSuppported { get; set; }
        public bool LODitherEnable { get; set; }
        public bool FreqConversionEnable { get; set; }
        public bool PhaseNoiseOptimizationEnable { get; set; }

        public string[] HwReportedOptions { get; set; }
        public string[] SignalInputs { get; set; }

        /// <summary>No module reports ranging modes or allowed frequency ranges.</summary>
        public string[] RangingModes { get; }
        /// <summary>
        /// Both properties are get-only with no initializer, so they always read null rather than
        /// an empty array.
        /// </summary>
        public double[] AllowedFreqRanges { get; }

        /// <summary>
        /// Created once with the container; callers fill it directly, and
        /// GetInternalSourceCapabilitiesContainerHashTable hands out copies.
        /// </summary>
        public Hashtable InternalSourceCapabilities { get; } = new Hashtable();

        public void AddDifCapabilitiesContainer(DifCapabilitiesContainer dif)
        {
            // Assigning through the indexer replaces rather than throws: adding two containers
            // named "NarrowBandIF" keeps only the second.
            m_DifCapabilities[dif.Name] = dif;
        }

        public DifCapabilitiesContainer GetDifCapabilitiesContainer(string name)
        {
            DifCapabilitiesContainer dif;
            // An unknown name gives null instead of a KeyNotFoundException.
            return m_DifCapabilities.TryGetValue(name, out dif) ? dif : null;
        }

        public Hashtable GetDifCapabilitiesContainerHashTables()
        {
            Hashtable tables = new Hashtable();
            // Builds a new table on each call, keyed by path name, with each path's own table as
            // the value. Add cannot meet a duplicate here because the dictionary keys are already
            // unique.
            foreach (DifCapabilitiesContainer dif in m_DifCapabilities.Values)
            {
                tables.Add(dif.Name, dif.GetHashTable());
            }
            return tables;
        }

        public void AddTriggerCapabilitiesContainer(TriggerCapabilitiesContainer trigger)
        {
            m_TriggerCapabilities.Add(trigger);
        }

        public TriggerCapabilitiesContainer GetTriggerCapabilitiesByName(string name)
        {
            // Find returns the first match in add order, or null when no container has that name.
            return m_TriggerCapabilities.Find(t => t.Name == name);
        }

        public TriggerCapabilitiesContainer GetTriggerCapabilitiesByIndex(int index)
        {
            return index < m_TriggerCapabilities.Count ? m_TriggerCapabilities[index] : null;
        }

        /// <summary>
        /// Only the upper bound is checked. An index at or past Count gives null, but a negative
        /// index reaches the list indexer, which throws ArgumentOutOfRangeException.
        /// </summary>
        public Hashtable GetAllTriggerCapabilitiesContainerHashtable()
        {
            Hashtable tables = new Hashtable();
            foreach (TriggerCapabilitiesContainer trigger in m_TriggerCapabilities)
            {
                // Trigger containers may share a Name, and Hashtable.Add throws ArgumentException
                // on the second one with the same name.
                tables.Add(trigger.Name, trigger.GetHashTable());
            }
            return tables;
        }

        /// <summary>No module reports frequency reference types, RBW noise bandwidths or trigger configurations.</summary>
        public string[] GetFreqRefTypes()
        {
            // A new empty array on each call, so callers never share one instance.
            return new string[0];
        }

        public Hashtable GetFrequencyRefCapabilitiesHashTable()
        {
            return new Hashtable();
        }

        public Hashtable GetRbwNoiseBWHashTable()
        {
            return new Hashtable();
        }

        public Hashtable GetInternalSourceCapabilitiesContainerHashTable()
        {
            // The copy constructor makes a shallow copy. Callers may add or remove keys without
            // touching InternalSourceCapabilities, but the values are the same objects.
            return new Hashtable(InternalSourceCapabilities);
        }

        public Hashtable GetTrigConfigCapabilitiesContainerHashTables()
        {
            return new Hashtable();
        }

        /// <summary>No module reports a timebase DAC or a wide external reference lock path.</summary>
        public int GetRefTimebaseDACBitness()
        {
            // 0 goes with the summary's statement that no module reports a timebase DAC.
            return 0;
        }

        public bool GetIsExtRefLockBWPathWideAvailable()
        {
            return false;
        }

        /// <summary>Information tables of the USB devices connected now, by device id.</summary>
        public Hashtable GetUSBDevicesInfo()
        {
            // Delegates to the process-wide singleton, so every container returns the same
            // devices, as a snapshot taken at the time of the call.
            return UsbDevicesContainer.Instance.GetUsbDevicesInfo();
        }
    }

    /// <summary>Capabilities of one digital IF path, e.g. "NarrowBandIF".</summary>
    public class DifCapabilitiesContainer
    {
        public string Name { get; set; }
        public double MaxSampleRate { get; set; }
        public bool SampleRateEnabled { get; set; }
        public int MaxIQPoints { get; set; }
        public int MaxCaptureSamples { get; set; }
        public long MinCaptureSamples { get; set; }
        public long MaxCaptureSamples64 { get; set; }
        public bool CapturePlaybackSupported { get; set; }

        public Hashtable GetHashTable()
        {
            // The "MaxCaptureSamples" key takes the long MaxCaptureSamples64, not the int
            // MaxCaptureSamples. With MaxCaptureSamples = 1000 and MaxCaptureSamples64 =
            // 5000000000, the table holds 5000000000, and the int property appears nowhere in it.
            return new Hashtable
            {
                { "MaxSampleRate", MaxSampleRate }, { "SampleRateEnabled", SampleRateEnabled }, { "MaxIQPoints", MaxIQPoints },
                { "MaxCaptureSamples", MaxCaptureSamples64 }, { "MinCaptureSamples", MinCaptureSamples },
                { "CapturePlaybackSupported", CapturePlaybackSupported }
            };
        }
    }

    /// <summary>The trigger sources of one acquisition path, with the properties of each.</summary>
    public class TriggerCapabilitiesContainer
    {
        public string Name { get; set; }
        public TriggerSource[] SupportedTriggers { get; set; }

        /// <summary>Properties (Hashtable) of each supported source, by source.</summary>
        public Hashtable Properties { get; } = new Hashtable();

        /// <summary>A copy of the properties by source, which the caller may extend.</summary>
        public Hashtable GetHashTable()
        {
            // A shallow copy: a caller may add sources to it freely, but the per-source tables are
            // shared, so editing one of them changes Properties too.
            return new Hashtable(Properties);
        }
    }

    /// <summary>Kind of a USB device in the UsbDevicesContainer.</summary>
    public enum USBDeviceType
    {
        PIM_MPA
    }

    /// <summary>Information tables of the USB devices currently connected, by device id.</summary>
    public sealed class UsbDevicesContainer
    {
        /// <summary>
        /// Created eagerly by the static initializer; the private constructor below keeps this the
        /// only instance.
        /// </summary>
        private static readonly UsbDevicesContainer sm_Instance = new UsbDevicesContainer();
        /// <summary>
        /// Each member locks this dictionary itself, so adds, removes and snapshots from different
        /// threads do not interleave.
        /// </summary>
        private readonly Dictionary<string, Hashtable> m_Devices = new Dictionary<string, Hashtable>();

        private UsbDevicesContainer()
        {
        }

        public static UsbDevicesContainer Instance
        {
            get { return sm_Instance; }
        }

        public void AddUsbDevicesInfo(string id, Hashtable info)
        {
            lock (m_Devices)
            {
                // Assigning through the indexer replaces the table of an id already present
                // instead of throwing.
                m_Devices[id] = info;
            }
        }

        public void RemoveUsbDevicesInfo(string id)
        {
            lock (m_Devices)
            {
                // Removing an id that is not present does nothing.
                m_Devices.Remove(id);
            }
        }

        public Hashtable GetUsbDevicesInfo()
        {
            lock (m_Devices)
            {
                // The copy is taken inside the lock, so it is a consistent snapshot. Only the
                // outer table is new; the per-device info tables are the same objects the
                // container holds.
                return new Hashtable(m_Devices);
            }
        }
    }
}
