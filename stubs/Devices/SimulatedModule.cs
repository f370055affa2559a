// Stand-in for the module drivers' common part: a simulated PXI module that keeps its state in memory,
// its EEPROM assembly headers and its capability set among it. PimVirtualRx, PimVirtualSource and the
// B2 modules derive from it.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Agilent.SAPhysics.HWCapability;

namespace Agilent.ObtPhysics
{
    public abstract partial class SimulatedModule : PimObject, IPimDiagAccess, ICapability
    {
        private readonly string m_SerialNumber;
        private readonly string[] m_Headers;

        /// <param name="serialNumber">The module's serial number.</param>
        /// <param name="assemblies">Hardware id and name of each assembly whose EEPROM header the module holds.</param>
        protected SimulatedModule(string serialNumber, params string[][] assemblies)
        {
            m_SerialNumber = serialNumber;
            m_Headers = new string[assemblies.Length];
            for (int i = 0; i < assemblies.Length; i++)
            {
                // hardware id, revision, model, serial, checksum, GPIB address, name, cal date, module date
                m_Headers[i] = string.Join(",", assemblies[i][0], "A.01", ModelName, serialNumber, "0", "", assemblies[i][1], "-", "-");
            }
            TraceLevel = SourceLevels.Critical;
        }

        public override string SerialNumber
        {
            get { return m_SerialNumber; }
        }

        public bool IsOpen { get; private set; }

        /// <summary>The PXI slot of the module's address, counted from 0; 0 when the address names no slot.</summary>
        public int GetZeroIndexModuleNumber()
        {
            Match slot = Regex.Match(Address ?? "", @"SLOT(\d+)");
            return slot.Success ? int.Parse(slot.Groups[1].Value) - 1 : 0;
        }

        /// <summary>The trace level the physics set.</summary>
        public SourceLevels TraceLevel { get; private set; }

        public override void Open()
        {
            IsOpen = true;
        }

        public override void Initialize()
        {
        }

        public override void Shutdown()
        {
            IsOpen = false;
        }

        public override bool FpgaVersionMismatch
        {
            get { return false; }
        }

        public override bool OFCalDataMissingFromEE
        {
            get { return false; }
        }

        public override void SetTraceLevel(SourceLevels debugLevelSource)
        {
            TraceLevel = debugLevelSource;
        }

        #region Assembly headers

        public string AssemblyHeaderName
        {
            get { return ModelName; }
        }

        public bool GetAssemblyHeader(out string[] headerString)
        {
            lock (m_Headers)
            {
                headerString = (string[])m_Headers.Clone();
            }
            return true;
        }

        /// <summary>Writes the header over the assembly with the same hardware id; false when none has it.</summary>
        public bool SetAssemblyHeader(string headerString)
        {
            string hardwareId = headerString.Split(',')[0];
            lock (m_Headers)
            {
                for (int i = 0; i < m_Headers.Length; i++)
                {
                    if (m_Headers[i].Split(',')[0] == hardwareId)
                    {
                        m_Headers[i] = headerString;
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region Capabilities

        public bool IsMimoSupported { get; set; }

        public virtual void GetCapabilities(ref HWCapabilitiesContainer container, HWConstructInfo info)
        {
        }

        public virtual void GetCapability(CompleteEventArgs args)
        {
        }

        #endregion
    }
}
