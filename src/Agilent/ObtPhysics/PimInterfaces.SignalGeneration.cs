using System.Collections.Generic;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;
using Agilent.SAPhysics.CRFSPlay;
using HADS.SigGen;

namespace Agilent.ObtPhysics
{
    /// <summary>Signal generation and ARB memory of the source.</summary>
    public partial interface IPimSource
    {
        /// <summary>Takes the step list to play.</summary>
        SigGenReturnCode InitiateSignalGeneration(CRFSPlayParameters parameters, AbortHandler abortHandler);

        /// <summary>Sets the hardware up for the initiated list.</summary>
        SigGenReturnCode SetupSignalGeneration();

        /// <summary>Starts playing the list: a free-running first step plays, a triggered one waits.</summary>
        SigGenReturnCode StartSignalGeneration();

        /// <summary>Stops playing and turns the RF output off.</summary>
        void stop();

        /// <summary>Triggers the step that waits for its trigger.</summary>
        void SwTrigger();

        /// <summary>Releases what the setup of a request held.</summary>
        void CleanupSignalGeneration();

        /// <summary>Settle time in seconds of each step of the list.</summary>
        void PreviewStepSettleTimes(CRFSPlayParameters parameters, out float[] settleTimes);

        /// <summary>Number of the module in its chassis, counted from 0.</summary>
        int GetZeroIndexModuleNumber();

        /// <summary>Reserves ARB memory for a waveform or sequence; false when it does not fit.</summary>
        bool InitiateArbWaveform(CRFSArbMemoryConfigureParameters parameters);

        /// <summary>Writes the samples of an initiated waveform; returns the number of samples written.</summary>
        ulong LoadArb(CRFSArbMemoryConfigureParameters parameters);

        /// <summary>
        /// Deletes the ARB memory entry with this ID.
        /// </summary>
        bool DeleteArb(string id);

        /// <summary>Deletes every entry; returns their IDs.</summary>
        List<string> DeleteAllArb();

        /// <summary>
        /// True when ARB memory holds an entry with this ID.
        /// </summary>
        bool ContainsArb(string id);

        /// <summary>
        /// Bytes of ARB memory still free for InitiateArbWaveform to reserve.
        /// </summary>
        ulong GetFreeBytesInArbMemory();

        /// <summary>The IDs in ARB memory.</summary>
        string[] ViewCurrentMemoryContent();
    }

    public partial interface IPimLedControl
    {
        /// <summary>Lights the front panel LED that shows a request accessing the module.</summary>
        void SetPhysicsAccessLed();
    }

    /// <summary>Ports the receiver and source of a module pair share.</summary>
    public partial interface IPimSharingResources
    {
        /// <summary>"Receiver", "Source", or "" when nobody uses WDIF trigger 1.</summary>
        string GetWdifTrigger1User();
    }
}
