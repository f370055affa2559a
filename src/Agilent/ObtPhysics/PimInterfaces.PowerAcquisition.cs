using Agilent.Physics;
using HADS.SigAcq;

namespace Agilent.ObtPhysics
{
    /// <summary>The receiver's power acquisition, its noise floor and the peak power it takes.</summary>
    public partial interface IPimReceiver
    {
        /// <summary>Highest I/Q sample rate.</summary>
        double MaxSampleRate { get; }

        /// <summary>Widest IF bandwidth of the filter shape.</summary>
        double MaxIFBw(RBWType filterShape);

        void ClearFeldsparMark1();

        /// <summary>Sets the receiver up for a vector signal analysis and its trigger input.</summary>
        void SetupVsa(VsaSetup setup, ReceiverTriggerInSetting triggerIn);

        /// <summary>Keeps the acquisition settings, so that later setups start from them.</summary>
        void SaveAcquisitionStates();

        /// <summary>
        /// Sets up the acquisition that WaitArm, WaitTrigger, WaitDone and ReadPower then follow,
        /// in that order.
        /// </summary>
        void ConfigurePowerAcquisition(PwrAcqSetting setting);

        /// <summary>Tunes the receiver to frequency plus offset.</summary>
        void SetTestFreq(double frequency, double offset, bool useOffset);

        /// <summary>Waits until the power acquisition is armed; false when timeout seconds passed first.</summary>
        bool WaitArm(bool wait, TriggerTimeoutMode timeoutMode, double timeout);

        /// <summary>Waits until the power acquisition is triggered; false on timeout or abort.</summary>
        bool WaitTrigger(bool wait, TriggerTimeoutMode timeoutMode, double timeout, AbortHandler abortHandler);

        /// <summary>Waits until the power acquisition is done; false on timeout or abort.</summary>
        bool WaitDone(bool wait, TriggerTimeoutMode timeoutMode, double timeout, AbortHandler abortHandler);

        /// <summary>Power of the last power acquisition in dBm; overload when it exceeded the receiver's full scale.</summary>
        double ReadPower(ref bool overload);

        /// <summary>Displayed average noise level at the frequency with the front end ranged for nominalPower, in dBm/Hz.</summary>
        double GetDanlValue(double frequency, double nominalPower, SignalInput signalInput);

        /// <summary>Lowest and highest peak power the front end can be ranged for, in dBm.</summary>
        void GetPeakPowerLimits(SignalInput signalInput, bool useMpa, out double powerLow, out double powerHigh);
    }
}

namespace Agilent.Physics
{
    /// <summary>What a wait for the trigger does when its timeout passes.</summary>
    public enum TriggerTimeoutMode
    {
        /// <summary>
        /// The only mode: when the timeout passes, the wait just returns false.
        /// </summary>
        DoNothing
    }
}
