using System.Collections.Generic;
using Agilent.ObtPhysics.Mpa;

namespace Agilent.ObtPhysics
{
    /// <summary>Signal analyzer receiver module.</summary>
    public partial interface IPimReceiver
    {
        /// <summary>The multiport adapter in front of the receiver.</summary>
        IMpa Mpa { get; set; }

        /// <summary>Frees capture memory that an acquisition allocated.</summary>
        void FreeCaptureMemorySegment(object captureSegment);
    }

    /// <summary>Signal generator source module.</summary>
    public partial interface IPimSource
    {
        /// <summary>The multiport adapter behind the source.</summary>
        IMpa Mpa { get; set; }
    }

    /// <summary>Frequency reference module.</summary>
    public partial interface IPimReference
    {
    }

    /// <summary>Control of the front panel LEDs.</summary>
    public partial interface IPimLedControl
    {
    }

    /// <summary>Diagnostic access to a module: EEPROM assembly headers, cal files, latches, statistics.</summary>
    public partial interface IPimDiagAccess
    {
        /// <summary>
        /// True while the diagnostic access to the module is open.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>Name of the assembly whose headers GetAssemblyHeader returns.</summary>
        string AssemblyHeaderName { get; }

        /// <summary>Returns the module's EEPROM assembly headers, comma separated fields, hardware id first.</summary>
        bool GetAssemblyHeader(out string[] headerString);

        /// <summary>Writes the header to the assembly whose hardware id it names; false when the module has none.</summary>
        bool SetAssemblyHeader(string headerString);
    }

    /// <summary>One latch of a module, read and written through its diagnostic access.</summary>
    public partial interface IPimLatchAccess
    {
        bool Lock { get; set; }

        /// <summary>
        /// Number of elements the latch holds; the buffer overloads of Set and Get move several
        /// elements at once.
        /// </summary>
        int NumberOfElements { get; }

        bool ContinuousDataStream { get; }

        ulong Value { get; }

        /// <summary>
        /// Writes a single value to the latch.
        /// </summary>
        bool Set(ulong value);

        /// <summary>
        /// Writes the buffer's values to the latch's elements.
        /// </summary>
        bool Set(ulong[] buffer);

        /// <summary>
        /// Reads the latch's elements into the buffer.
        /// </summary>
        bool Get(ulong[] buffer);
    }

    /// <summary>A module that reports its hardware capabilities.</summary>
    public partial interface ICapability
    {
        /// <summary>
        /// Whether the module supports MIMO.
        /// </summary>
        bool IsMimoSupported { get; set; }

        /// <summary>Adds the module's capabilities to the container built at construction.</summary>
        void GetCapabilities(ref HWCapabilitiesContainer container, HWConstructInfo info);

        /// <summary>Adds the module's capabilities to an HWCapability result.</summary>
        void GetCapability(Agilent.SAPhysics.HWCapability.CompleteEventArgs args);
    }
}
