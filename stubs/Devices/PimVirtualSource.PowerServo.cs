// Stand-in for the simulated source module driver (PimVirtualSource), what PowerServo uses of it: ARB
// waveforms in the source's ARB memory (16-bit I and Q per sample, with their sample rate, RMS and scale
// factor; a waveform file holds such samples), their playback, the PA test setup of the output, the
// baseband power the power servo adjusts (the output level is the RF power plus the baseband power), the
// peer-to-peer stream into a waveform, and the waveform license slots, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HADS.SigGen;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        /// <summary>The baseband power ranges from 0 down to -2 * MaxBasebandPower dB.</summary>
        public const double MaxBasebandPower = 15.0;

        /// <summary>Sample rate of a waveform loaded without one (from a file, or through CRFSArbMemoryConfigure).</summary>
        public const double DefaultArbSampleRate = 100e6;

        private readonly Dictionary<string, double[]> m_ArbInfo = new Dictionary<string, double[]>();
        private readonly Dictionary<ushort, string[]> m_Slots = new Dictionary<ushort, string[]>();
        private readonly HashSet<ushort> m_LockedSlots = new HashSet<ushort>();
        private bool m_ArbStateEnable;
        private bool m_ModulationEnable;
        private double m_HeadRoom;
        private double m_BasebandPower;
        private double m_BasebandGainBalance;

        /// <summary>Writes a waveform of 16-bit I/Q bytes into ARB memory under name, replacing one of that name.</summary>
        private void StoreArb(string name, byte[] data, double sampleRate, double rmsValue, double scaleFactor)
        {
            lock (m_ArbReserved)
            {
                if (!ArbFits(name, (ulong)data.Length))
                {
                    throw new Exception("ARB memory cannot take the " + data.Length / BytesPerSample + " samples of " + name);
                }
                m_ArbReserved[name] = (ulong)data.Length;
                m_ArbData[name] = data;
                m_ArbInfo[name] = new[] { sampleRate, rmsValue, scaleFactor };
            }
        }

        private byte[] ArbData(string name)
        {
            lock (m_ArbReserved)
            {
                byte[] data;
                if (!m_ArbData.TryGetValue(name, out data))
                {
                    throw new Exception("no ARB waveform " + name);
                }
                return data;
            }
        }

        /// <summary>Interleaved I and Q of full scale 1 as 16-bit samples.</summary>
        private static byte[] ToArbBytes(IList<double> iq)
        {
            byte[] data = new byte[iq.Count * 2];
            for (int k = 0; k < iq.Count; k++)
            {
                BitConverter.GetBytes((short)Math.Round(Math.Max(-1.0, Math.Min(1.0, iq[k])) * short.MaxValue)).CopyTo(data, 2 * k);
            }
            return data;
        }

        /// <summary>RMS of 16-bit I/Q samples, full scale 1.</summary>
        private static double ArbRms(byte[] data)
        {
            double sum = 0.0;
            for (int k = 0; k + 1 < data.Length; k += 2)
            {
                double value = BitConverter.ToInt16(data, k) / (double)short.MaxValue;
                sum += value * value;
            }
            return data.Length < BytesPerSample ? 0.0 : Math.Sqrt(sum / (data.Length / BytesPerSample));
        }

        private static string WaveformFile(string path, string waveformId)
        {
            return (path + waveformId).Replace('\\', Path.DirectorySeparatorChar);
        }

        public void LoadVsgWaveform(string referenceName, string path, string waveformId)
        {
            byte[] data = File.ReadAllBytes(WaveformFile(path, waveformId));
            StoreArb(referenceName.Length == 0 ? waveformId : referenceName, data, DefaultArbSampleRate, ArbRms(data), 1.0);
        }

        public void LoadShortVsgWaveform(string referenceName, string path, string waveformId, long startOffset, long length)
        {
            byte[] file = File.ReadAllBytes(WaveformFile(path, waveformId));
            byte[] data = file.Skip((int)(BytesPerSample * startOffset)).Take((int)(BytesPerSample * length)).ToArray();
            StoreArb(string.IsNullOrEmpty(referenceName) ? waveformId + "Short" : referenceName, data, DefaultArbSampleRate, ArbRms(data), 1.0);
        }

        /// <summary>A carrier whose power in dB relative to full scale rises from minPower - maxPower to 0.</summary>
        public void GeneratePowerRampArb(string referenceName, double minPower, double maxPower, double duration, double sampleRate)
        {
            int samples = Math.Max(1, (int)Math.Round(duration * sampleRate));
            double[] iq = new double[2 * samples];
            for (int n = 0; n < samples; n++)
            {
                double power = minPower + (maxPower - minPower) * n / Math.Max(1, samples - 1);
                iq[2 * n] = Math.Pow(10.0, (power - maxPower) / 20.0);
            }
            byte[] data = ToArbBytes(iq);
            StoreArb(referenceName, data, sampleRate, ArbRms(data), 1.0);
        }

        public void LoadArbDoubles(string referenceName, double[] data, double sampleRate, double rmsValue, double scaleFactor)
        {
            StoreArb(referenceName, ToArbBytes(data), sampleRate, rmsValue, scaleFactor);
        }

        /// <summary>Samples whose RF blanking marker is set are stored off.</summary>
        public void LoadArbDoublesWithMarkers(string referenceName, double[] data, double sampleRate, double rmsValue, double scaleFactor, byte[] markers, int rfBlankingMarker)
        {
            double[] iq = (double[])data.Clone();
            for (int n = 0; rfBlankingMarker > 0 && n < markers.Length && 2 * n + 1 < iq.Length; n++)
            {
                if ((markers[n] & (1 << (rfBlankingMarker - 1))) != 0)
                {
                    iq[2 * n] = iq[2 * n + 1] = 0.0;
                }
            }
            StoreArb(referenceName, ToArbBytes(iq), sampleRate, rmsValue, scaleFactor);
        }

        public void LoadArbFloats(string referenceName, float[] data, double sampleRate, double rmsValue, double scaleFactor)
        {
            StoreArb(referenceName, ToArbBytes(Array.ConvertAll(data, v => (double)v)), sampleRate, rmsValue, scaleFactor);
        }

        public void LoadArbShorts(string referenceName, short[] data, double sampleRate, double rmsValue, double scaleFactor)
        {
            byte[] bytes = new byte[data.Length * 2];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            StoreArb(referenceName, bytes, sampleRate, rmsValue, scaleFactor);
        }

        public void ArbInformation(string referenceName, ref double sampleRate, ref double rmsValue, ref double scaleFactor)
        {
            lock (m_ArbReserved)
            {
                byte[] data = ArbData(referenceName);
                double[] info;
                if (!m_ArbInfo.TryGetValue(referenceName, out info))
                {
                    info = new[] { DefaultArbSampleRate, ArbRms(data), 1.0 };
                }
                sampleRate = info[0];
                rmsValue = info[1];
                scaleFactor = info[2];
            }
        }

        public void EditArbInformation(string referenceName, double sampleRate, double rmsValue, double scaleFactor)
        {
            StoreArb(referenceName, ArbData(referenceName), sampleRate, rmsValue, scaleFactor);
        }

        public string[] GetCatalogContents()
        {
            return ViewCurrentMemoryContent();
        }

        public void ClearModulationCatalog()
        {
            lock (m_ArbReserved)
            {
                DeleteAllArb();
                m_ArbInfo.Clear();
            }
        }

        public void RemoveArb(string referenceName)
        {
            lock (m_ArbReserved)
            {
                m_ArbInfo.Remove(referenceName);
                if (!DeleteArb(referenceName))
                {
                    throw new Exception("no ARB waveform " + referenceName);
                }
            }
        }

        public void CheckAvailableMemory(out long availableMemory, out long allocatedMemory, out long largestMemoryBlock)
        {
            availableMemory = (long)GetFreeBytesInArbMemory();
            allocatedMemory = (long)ArbMemorySize - availableMemory;
            largestMemoryBlock = availableMemory;
        }

        /// <summary>The waveform, of lead time off then on for the duty cycle (0 to 1) of its period; aligned to 10 MHz the lead time is whole 100 ns.</summary>
        public void GeneratePulseArbSequence(string referenceName, double leadTime, double dutyCycle, bool align10MHz)
        {
            byte[] on = ArbData(referenceName);
            double sampleRate = 0.0, rms = 0.0, scale = 0.0;
            ArbInformation(referenceName, ref sampleRate, ref rms, ref scale);
            if (align10MHz)
            {
                leadTime = Math.Ceiling(leadTime * 10e6) / 10e6;
            }
            long lead = BytesPerSample * (long)Math.Round(leadTime * sampleRate);
            long period = BytesPerSample * (long)Math.Round(on.Length / BytesPerSample / dutyCycle);
            byte[] pulse = new byte[lead + period];
            Array.Copy(on, 0, pulse, lead, on.Length);
            StoreArb(referenceName, pulse, sampleRate, ArbRms(pulse), scale);
        }

        /// <summary>
        /// This stub has an empty body: it neither keeps nor applies the trigger-in setting.
        /// </summary>
        public void SetupSourcePATestTriggerIn(SourceTriggerInSetting setting)
        {
        }

        public void PlayArb(string referenceName, ArbPlayStartEvent startEvent)
        {
            ArbData(referenceName);
            m_ArbStateEnable = true;
            m_ModulationEnable = true;
        }

        /// <summary>Plays the first duration seconds of the waveform.</summary>
        public void PlayArbSubSet(string referenceName, double duration, ArbPlayStartEvent startEvent)
        {
            // This stub ignores duration (and startEvent) and plays the whole waveform the way
            // PlayArb does, while the summary above describes playing only its first duration
            // seconds.
            PlayArb(referenceName, startEvent);
        }

        public void PlayArbStop()
        {
            m_ArbStateEnable = false;
        }

        /// <summary>
        /// This stub has an empty body: unlike PlayArbStop, it leaves GetArbStateEnable returning
        /// whatever it returned before.
        /// </summary>
        public void StopPlayingArb()
        {
        }

        public void ResartPlayingArb()
        {
        }

        public bool GetArbStateEnable()
        {
            return m_ArbStateEnable;
        }

        public bool GetModulationEnable()
        {
            return m_ModulationEnable;
        }

        public void SetTestFreq(double frequency, double offset, bool useOffset)
        {
            SetOutput(useOffset ? frequency + offset : frequency, Level, RfOn);
        }

        /// <summary>Sets the output; plays the test waveform when the ARB is on. The baseband power is the user's, or the head room below full scale.</summary>
        public void PATestSetupVsg(PATestVsgSetup setup, SigGenTriggerOutSetup[] triggerOut, SourceTriggerInSetting triggerIn)
        {
            m_ModulationEnable = setup.ModulationEnable;
            m_ArbStateEnable = setup.ArbStateEnable;
            if (setup.ArbStateEnable && setup.TestWaveform.Trim().Length != 0)
            {
                ArbData(setup.TestWaveform);
            }
            m_BasebandPower = setup.BasebandPowerMode == BasebandPowerMode.UserDefined ? setup.UserDefinePower : -m_HeadRoom;
            m_BasebandGainBalance = setup.BaseGainBalance;
            SetOutput(setup.CenterFreq, setup.OutputPower, setup.OutputEnable);
        }

        public void SetPowerServoHeadRoom(double headRoom)
        {
            m_HeadRoom = headRoom;
        }

        public void BasebandInfo(out double maxBasebandPower, out double basebandGainBalanceOffset, out double slaveOffsetFromMaster)
        {
            maxBasebandPower = MaxBasebandPower;
            basebandGainBalanceOffset = m_BasebandGainBalance;
            slaveOffsetFromMaster = m_BasebandPower + m_BasebandGainBalance;
        }

        public double ReadOutputPower()
        {
            return Level;
        }

        public double AdjustOutputPower(bool servoContinue, double measuredPower, double targetPower)
        {
            if (servoContinue)
            {
                m_BasebandPower += targetPower - measuredPower;
                SetOutput(Frequency, Level + targetPower - measuredPower, RfOn);
            }
            return m_BasebandPower + m_BasebandGainBalance;
        }

        public double ReadRFPower()
        {
            return Level - m_BasebandPower;
        }

        public double ReadBasebandPower()
        {
            return m_BasebandPower;
        }

        public string[] getVsgAvailablePeerToPeerPorts()
        {
            return PeerToPeerPorts;
        }

        /// <summary>Takes ARB memory for the NumBytes the stream brings into the waveform.</summary>
        public void PrepareMaster(PhysicsPeerToPeerVectorModulatorArgs args, int portIndex)
        {
            CheckPeerToPeerPort(portIndex);
            StoreArb(args.ReferenceName, new byte[args.NumBytes], DefaultArbSampleRate, 0.0, 1.0);
            args.DataFormat = PeerToPeerDataFormat.Int16;
        }

        /// <summary>The output plays what a peer streams to it: the ARB on, no waveform of its own.</summary>
        public void Prepareslave()
        {
            m_ArbStateEnable = true;
            m_ModulationEnable = true;
        }

        public void LockSlot(ushort slotIndex)
        {
            m_LockedSlots.Add(slotIndex);
        }

        public void ReadSlot(ushort slotIndex, out string waveformIdentifier, out string fileName, out string description, out string notes)
        {
            string[] slot;
            m_Slots.TryGetValue(slotIndex, out slot);
            slot = slot ?? new[] { "", "" };
            waveformIdentifier = slot[0];
            fileName = slot[1];
            description = "";
            notes = m_LockedSlots.Contains(slotIndex) ? "locked" : "";
        }

        public void RestoreSlot(ushort slotIndex, string directoryName)
        {
            string[] slot;
            if (!m_Slots.TryGetValue(slotIndex, out slot))
            {
                throw new Exception("license slot " + slotIndex + " is empty");
            }
            UpdateSlot(slotIndex, Path.Combine(directoryName, Path.GetFileName(slot[1])), slot[0]);
        }

        public void UpdateSlot(ushort slotIndex, string fileName, string waveformIdentifier)
        {
            if (m_LockedSlots.Contains(slotIndex))
            {
                throw new Exception("license slot " + slotIndex + " is locked");
            }
            m_Slots[slotIndex] = new[] { waveformIdentifier, fileName };
        }

        public string Summary()
        {
            StringBuilder summary = new StringBuilder();
            foreach (KeyValuePair<ushort, string[]> slot in m_Slots.OrderBy(s => s.Key))
            {
                summary.AppendLine(slot.Key + ": " + slot.Value[0] + " " + slot.Value[1] + (m_LockedSlots.Contains(slot.Key) ? " locked" : ""));
            }
            return summary.ToString();
        }
    }
}
