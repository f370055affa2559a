/*
 * Declares the stepped bucket measurement's request and results, along with enums shared through
 * Agilent.Physics. A client fills SteppedBucketsParameters with frequency, bucket count, filters,
 * detectors, trigger and gate settings, then registers per Guid for new data, complete, trigger
 * and wait-for-trigger events. NewDataEventArgs carries the bucket count and up to three spectra
 * as double or float arrays. CompleteEventArgs extends it, so a complete result holds those same
 * fields plus the actual resolution bandwidth, the equivalent sweep time and an ADC over-range
 * flag.
 */
using System;
using Agilent.ObtPhysics;
using Agilent.Physics;
using static Agilent.Physics.DataSource;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.Physics
{
    /// <summary>Shape of the resolution filter of a swept measurement.</summary>
    public enum RBWType
    {
        Normal,
        FFT,
        Channel,
        GaussNoOverlap,
        GaussOverlap,
        CISPR
    }

    /// <summary>Source of the gate of a swept measurement; SPARE1 to SPARE8 are the PXI trigger lines 0 to 7.</summary>
    public enum GateSource
    {
        VIDEO,
        EXTERN,
        TIMER,
        FRAME,
        LINE,
        SPARE1,
        SPARE2,
        SPARE3,
        SPARE4,
        SPARE5,
        SPARE6,
        SPARE7,
        SPARE8
    }

    /// <summary>Edge of the gate signal that opens the gate.</summary>
    public enum GateSlope
    {
    }

    /// <summary>How the swept measurement converts the input frequency.</summary>
    public enum FreqConversionMode
    {
        /// <summary>
        /// Full is the only member and has value 0, so an unset FreqConversion is Full.
        /// </summary>
        Full
    }

    /// <summary>Rule by which the sweep time of a swept measurement is estimated: Normal takes the requested sweep time.</summary>
    public enum AutoSweepTimeRule
    {
        /// <summary>
        /// Normal has value 0, so an AutoSweepTime left unset uses the Normal rule.
        /// </summary>
        Normal,
        Legacy
    }
}

namespace Agilent.SAPhysics.SteppedBuckets
{
    /// <summary>Format of the spectra: doubles, floats, or the client's buffers.</summary>
    public enum DataFormat
    {
        /// <summary>
        /// Double_PrecisionFloatingPoint has value 0 and so is the format of an unset DataFormat.
        /// </summary>
        Double_PrecisionFloatingPoint,
        Single_PrecisionFloatingPoint,
        ClientSideBuffers
    }

    [Serializable]
    public class SteppedBucketsParameters : PhysicsParameters
    {
        public double CenterFrequency { get; set; }

        /// <summary>Frequency span; 0 measures power versus time at the center frequency.</summary>
        public double Span { get; set; }

        /// <summary>Number of buckets (points) of each spectrum.</summary>
        public int DataAmount { get; set; }

        public double SweepTime { get; set; }

        public AutoSweepTimeRule AutoSweepTime { get; set; }

        public double ResolutionBW { get; set; }

        public RBWType RBWType { get; set; }

        public double VideoBW1 { get; set; }

        public VBWAverageType VBWAverageType1 { get; set; }

        /// <summary>Number of detectors, 1 to 3, each giving one spectrum.</summary>
        public int NumDetectors { get; set; }

        public DetectorMode DetectorMode1 { get; set; }

        public DetectorMode DetectorMode2 { get; set; }

        public DetectorMode DetectorMode3 { get; set; }

        public FreqConversionMode FreqConversion { get; set; }

        public bool LODither { get; set; }

        public DataFormat DataFormat { get; set; }

        /// <summary>The client's buffers a ClientSideBuffers request fills, each for the detector it names.</summary>
        public DataMarshallingObject DataMarshallingObject { get; set; }

        public LocationType DataSourceLocationType { get; set; }

        public IFrontEndSetup FrontEndSetup { get; set; }

        public FrequencyReferenceType FrequencyReferenceSource { get; set; }

        public double ExternalReferenceFrequency { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public double TriggerDelay { get; set; }

        public double TriggerLevel { get; set; }

        public TriggerSlope TriggerSlope { get; set; }

        public double TriggerHoldoff { get; set; }

        public double TriggerGlitchMaskLow { get; set; }

        public double TriggerGlitchMaskHigh { get; set; }

        public double AutoTriggerTime { get; set; }

        public double FrameTrigPeriod { get; set; }

        public PeriodTrigSyncSource FrameTrigSync { get; set; }

        public double FrameTrigSyncGlitchMaskLow { get; set; }

        public double FrameTrigSyncGlitchMaskHigh { get; set; }

        public bool ForceFrameTrigSync { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public bool GateEnable { get; set; }

        public GateSource GateSource { get; set; }

        public GateSlope GateSlope { get; set; }

        public double GateLevel { get; set; }

        public double GateDelay { get; set; }

        public double GateLength { get; set; }

        public double GateHoldOff { get; set; }
    }

    /// <summary>Spectra of a sweep, one per detector, in dBm.</summary>
    [Serializable]
    public class NewDataEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// NumberOfBuckets and each data array have a private setter with their own Set method, so
        /// a sender fills only the fields it has and the rest stay 0 or null. Each of the three
        /// detector slots has both a double and a float array, matching the two array formats of
        /// DataFormat.
        /// </summary>
        public int NumberOfBuckets { get; private set; }
        public void SetNumberOfBuckets(int value) { NumberOfBuckets = value; }
        public double[] Data1 { get; private set; }
        public void SetData1(double[] value) { Data1 = value; }
        public double[] Data2 { get; private set; }
        public void SetData2(double[] value) { Data2 = value; }
        public double[] Data3 { get; private set; }
        public void SetData3(double[] value) { Data3 = value; }
        public float[] Data1Float { get; private set; }
        public void SetData1Float(float[] value) { Data1Float = value; }
        public float[] Data2Float { get; private set; }
        public void SetData2Float(float[] value) { Data2Float = value; }
        public float[] Data3Float { get; private set; }
        public void SetData3Float(float[] value) { Data3Float = value; }
    }

    [Serializable]
    public class CompleteEventArgs : NewDataEventArgs
    {
        /// <summary>
        /// The result reports this bandwidth apart from the request's ResolutionBW; read it here
        /// rather than assuming the request's value.
        /// </summary>
        public double ActualResolutionBW { get; private set; }
        public void SetActualResolutionBW(double value) { ActualResolutionBW = value; }
        public double EquivalentSweepTime { get; private set; }
        public void SetEquivalentSweepTime(double value) { EquivalentSweepTime = value; }
        public bool ADCOverRange { get; private set; }
        public void SetADCOverRange(bool value) { ADCOverRange = value; }
    }

    /// <summary>
    /// Both delegates pass args as object, so handlers must cast; because CompleteEventArgs derives
    /// from NewDataEventArgs, code that reads only the spectra and NumberOfBuckets can cast either
    /// kind to NewDataEventArgs.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public delegate void NewDataEventHandler(object sender, object args);

    /// <summary>
    /// Each Add pairs a handler with a Guid and the matching Remove takes the same pair; trigger
    /// handlers use the framework's EventHandler and so get EventArgs rather than object.
    /// </summary>
    public interface ISteppedBucketsEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void AddNewDataEventHandler(NewDataEventHandler handler, Guid guid);
        void RemoveNewDataEventHandler(NewDataEventHandler handler, Guid guid);
        void AddTriggerEventHandler(EventHandler handler, Guid guid);
        void RemoveTriggerEventHandler(EventHandler handler, Guid guid);
        void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
        void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
    }
}
