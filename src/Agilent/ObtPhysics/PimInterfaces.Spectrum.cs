using Agilent.Physics;
using Agilent.SAPhysics.SteppedBuckets;
using HADS.SigAcq;
using Keysight.M9000.PowerSpectralEngine;

namespace Agilent.ObtPhysics
{
    /// <summary>The receiver's part in the power spectral engine's measurements.</summary>
    public partial interface IPimReceiver
    {
        /// <summary>The receiver as the power spectral engine measures with it.</summary>
        IDataAdapter DataAdapter { get; }

        /// <summary>Sets the receiver up for a stepped sweep.</summary>
        void SetupSweep(SteppedBucketsParameters parameters, AbortHandler abortHandler);

        /// <summary>Sets the receiver's Trigger 1 output up as the trigger configuration says.</summary>
        void SetupReceiverTrigOutput(SacqTriggerConfig trigConfig);
    }
}
