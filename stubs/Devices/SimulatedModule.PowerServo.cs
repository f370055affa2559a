// Stand-in for the module drivers' peer-to-peer streams and named values: a module has one peer-to-peer
// port, whose stream goes to another device's memory outside the simulated instrument and is done as it
// starts; named values are kept in memory.
using System;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule
    {
        private readonly string[] m_PeerToPeerPorts = { "P2P0" };
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        protected string[] PeerToPeerPorts
        {
            get { return (string[])m_PeerToPeerPorts.Clone(); }
        }

        protected void CheckPeerToPeerPort(int portIndex)
        {
            if (portIndex < 0 || portIndex >= m_PeerToPeerPorts.Length)
            {
                throw new ArgumentOutOfRangeException("portIndex", portIndex, "no such peer-to-peer port");
            }
        }

        public void StartAsync(int visaSessionID, short space, ulong offset, long length, int portIndex)
        {
            CheckPeerToPeerPort(portIndex);
        }

        public void Stop(int portIndex)
        {
            CheckPeerToPeerPort(portIndex);
        }

        /// <summary>A simulated stream is done as it starts.</summary>
        public void Wait(int timeout, int portIndex)
        {
            CheckPeerToPeerPort(portIndex);
        }

        public void SetValue(string key, string value)
        {
            lock (m_Values)
            {
                m_Values[key] = value;
            }
        }

        /// <summary>The value set last under the key, "" when none was.</summary>
        public string GetValue(string key)
        {
            lock (m_Values)
            {
                string value;
                return m_Values.TryGetValue(key, out value) ? value : "";
            }
        }
    }
}
