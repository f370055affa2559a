// Stand-in for the simulated source's ARB memory: a fixed number of bytes, 4 per sample (16-bit I and Q).
// Initiate reserves the bytes of a waveform (a sequence only names waveforms and takes none), Load writes
// samples into the reservation, Delete frees it.
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        /// <summary>Size of the ARB memory: 512 MSa of 4 bytes.</summary>
        public const ulong ArbMemorySize = 512UL * 1024 * 1024 * BytesPerSample;

        private const int BytesPerSample = 4;

        private readonly Dictionary<string, ulong> m_ArbReserved = new Dictionary<string, ulong>();
        private readonly Dictionary<string, byte[]> m_ArbData = new Dictionary<string, byte[]>();

        public bool InitiateArbWaveform(CRFSArbMemoryConfigureParameters parameters)
        {
            lock (m_ArbReserved)
            {
                ulong bytes = parameters.DataType == DataType.Sequence ? 0 : parameters.NumberOfSamples * BytesPerSample;
                if (!ArbFits(parameters.ID, bytes))
                {
                    return false;
                }
                m_ArbReserved[parameters.ID] = bytes;
                m_ArbData.Remove(parameters.ID);
                return true;
            }
        }

        public ulong LoadArb(CRFSArbMemoryConfigureParameters parameters)
        {
            lock (m_ArbReserved)
            {
                ulong reserved;
                if (!m_ArbReserved.TryGetValue(parameters.ID, out reserved))
                {
                    throw new Exception("no ARB waveform with this ID");
                }
                ulong bytes = parameters.NumberOfSamples * BytesPerSample;
                if (bytes > reserved)
                {
                    throw new Exception(parameters.NumberOfSamples + " samples exceed the " + reserved / BytesPerSample + " samples initiated");
                }
                byte[] data = new byte[bytes];
                Array.Copy(parameters.WaveformData, data, (long)bytes);
                m_ArbData[parameters.ID] = data;
                return parameters.NumberOfSamples;
            }
        }

        public bool DeleteArb(string id)
        {
            lock (m_ArbReserved)
            {
                m_ArbData.Remove(id);
                return m_ArbReserved.Remove(id);
            }
        }

        public List<string> DeleteAllArb()
        {
            lock (m_ArbReserved)
            {
                List<string> ids = m_ArbReserved.Keys.ToList();
                m_ArbReserved.Clear();
                m_ArbData.Clear();
                return ids;
            }
        }

        public bool ContainsArb(string id)
        {
            lock (m_ArbReserved)
            {
                return m_ArbReserved.ContainsKey(id);
            }
        }

        /// <summary>The bytes fit in the free ARB memory plus what the waveform of that name holds already.</summary>
        private bool ArbFits(string id, ulong bytes)
        {
            lock (m_ArbReserved)
            {
                ulong reserved;
                m_ArbReserved.TryGetValue(id, out reserved);
                return bytes <= GetFreeBytesInArbMemory() + reserved;
            }
        }

        public ulong GetFreeBytesInArbMemory()
        {
            lock (m_ArbReserved)
            {
                ulong used = 0;
                foreach (ulong bytes in m_ArbReserved.Values)
                {
                    used += bytes;
                }
                return ArbMemorySize - used;
            }
        }

        public string[] ViewCurrentMemoryContent()
        {
            lock (m_ArbReserved)
            {
                return m_ArbReserved.Keys.ToArray();
            }
        }
    }
}
