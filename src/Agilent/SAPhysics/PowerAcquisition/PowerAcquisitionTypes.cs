/*
 * Describes one power acquisition as serializable data. PowerAcquisitionParameters gathers the
 * center frequency, bandwidth, time, point count, detector, front end, reference, trigger and data
 * source settings, and DataFormat picks how the detected data is handed back. Results arrive in
 * NewDataEventArgs, which holds a double and a float array for each of three detectors plus a
 * bucket count and an over-range flag. CompleteEventArgs extends that with the point count, time
 * and bandwidth actually used. The properties only read, so the producer fills results through the
 * Set methods. IPowerAcquisitionEventsAlgorithm lists Guid-keyed Add and Remove pairs for the
 * complete, new-data, trigger and wait-for-trigger events.
 */
using System;
using Agilent.Physics;
using static Agilent.Physics.DataSource;
using Agilent.ObtPhysics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.PowerAcquisition
{
    /// <summary>Format of the detected data: doubles, floats, or the client's buffers.</summary>
    public enum DataFormat
    {
        /// <summary>
        /// Value 0, so a new PowerAcquisitionParameters starts with this format.
        /// </summary>
        DataFormatArray,
        /// <summary>
        /// Value 1, although it is listed before the float format. Code that stores or compares the
        /// numeric value depends on this order.
        /// </summary>
        DataMarshallingArray,
        /// <summary>
        /// Value 2.
        /// </summary>
        DataFormatFloatArray
    }

    [Serializable]
    public class PowerAcquisitionParameters : PhysicsParameters
    {
        public double CenterFrequency { get; set; }

        /// <summary>Bandwidth of the acquisition.</summary>
        public double AcquisitionBW { get; set; }

        public double AcquisitionTime { get; set; }

        /// <summary>Buckets to return, each detected from the samples of its share of AcquisitionTime.</summary>
        public int AcquisitionPoints { get; set; }

        public RBWType FilterShape { get; set; }

        public IFrontEndSetup FrontEndSetup { get; set; }

        /// <summary>
        /// Defaults to DataFormatArray. Choosing DataMarshallingArray points results at
        /// DataMarshallingObject below.
        /// </summary>
        public DataFormat DataFormat { get; set; }

        /// <summary>The client's buffers a DataMarshallingArray request fills, by detector.</summary>
        public DataMarshallingObject DataMarshallingObject { get; set; }

        /// <summary>Detectors in use, 1 to 3.</summary>
        public int NumDetectors { get; set; }

        /// <summary>
        /// DetectorMode1 to DetectorMode3 sit beside AverageDetectorType1 to 3 and the results'
        /// Data1 to Data3 under matching numbers. This type does not link them or check them
        /// against NumDetectors.
        /// </summary>
        public DetectorMode DetectorMode1 { get; set; }

        public DetectorMode DetectorMode2 { get; set; }

        public DetectorMode DetectorMode3 { get; set; }

        /// <summary>Averaging scale of an Average detector.</summary>
        public VBWAverageType AverageDetectorType1 { get; set; }

        public VBWAverageType AverageDetectorType2 { get; set; }

        public VBWAverageType AverageDetectorType3 { get; set; }

        public bool SetupOnly { get; set; }

        public SignalInput SignalInput { get; set; }

        /// <summary>
        /// LocationType and SimulationType come into scope without a prefix through the static
        /// import of Agilent.Physics.DataSource.
        /// </summary>
        public LocationType DataSourceLocationType { get; set; }

        public string DataSourceLocation { get; set; }

        public SimulationType DataSourceSimulationType { get; set; }

        public double ArbIFOutFreq { get; set; }

        public AuxIFOutType AuxIFOutType { get; set; }

        public bool DCCoupled { get; set; }

        public FrequencyReferenceType FrequencyReferenceSource { get; set; }

        public double ExternalReferenceFrequency { get; set; }

        public ExternalReferenceLockBWType ExternalReferenceLockBWType { get; set; }

        public ExternalSignalInput ExternalRxInSwitch { get; set; }

        public bool UseExternalSwitchBox { get; set; }

        public LOMode LOMode { get; set; }

        /// <summary>
        /// Typed object, so any value is accepted. The assigned value must itself be serializable
        /// for these [Serializable] parameters to serialize.
        /// </summary>
        public object MixerSetup { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public double TriggerDelay { get; set; }

        public double TriggerHoldoff { get; set; }

        public double TriggerLevel { get; set; }

        public TriggerSlope TriggerSlope { get; set; }

        public double TriggerGlitchMaskHigh { get; set; }

        public double TriggerGlitchMaskLow { get; set; }

        /// <summary>Time after which the acquisition triggers itself.</summary>
        public double AutoTriggerTime { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public TriggerOutType Trigger2Output { get; set; }

        public TriggerOutPolarity Trigger2OutputPolarity { get; set; }

        /// <summary>
        /// The FrameTrig settings form a group of their own beside the Trigger settings above.
        /// Nothing in this type chooses between the two groups.
        /// </summary>
        public bool FrameTrigOffsetOnce { get; set; }

        public double FrameTrigPeriod { get; set; }

        public PeriodTrigSyncSource FrameTrigSync { get; set; }

        public double FrameTrigSyncGlitchMaskHigh { get; set; }

        public double FrameTrigSyncGlitchMaskLow { get; set; }
    }

    /// <summary>Detected data of an acquisition: one array per detector, NumberOfBuckets values in dBm.</summary>
    [Serializable]
    public class NewDataEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// Each detector has both a double array and a float array. The setters store whatever
        /// reference they are given, so which arrays are null depends entirely on the producer.
        /// </summary>
        private double[] m_Data1;
        private double[] m_Data2;
        private double[] m_Data3;
        private float[] m_Data1Float;
        private float[] m_Data2Float;
        private float[] m_Data3Float;
        /// <summary>
        /// Set on its own. Nothing checks it against the lengths of the data arrays.
        /// </summary>
        private int m_NumberOfBuckets;
        private bool m_ADCOverRange;

        public double[] Data1
        {
            get { return m_Data1; }
        }

        public double[] Data2
        {
            get { return m_Data2; }
        }

        public double[] Data3
        {
            get { return m_Data3; }
        }

        public float[] Data1Float
        {
            get { return m_Data1Float; }
        }

        public float[] Data2Float
        {
            get { return m_Data2Float; }
        }

        public float[] Data3Float
        {
            get { return m_Data3Float; }
        }

        public int NumberOfBuckets
        {
            get { return m_NumberOfBuckets; }
        }

        public bool ADCOverRange
        {
            get { return m_ADCOverRange; }
        }

        /// <summary>
        /// Keeps the caller's array reference, not a copy.
        /// </summary>
        public void SetData1(double[] data1)
        {
            m_Data1 = data1;
        }

        public void SetData2(double[] data2)
        {
            m_Data2 = data2;
        }

        public void SetData3(double[] data3)
        {
            m_Data3 = data3;
        }

        public void SetData1Float(float[] data1Float)
        {
            m_Data1Float = data1Float;
        }

        public void SetData2Float(float[] data2Float)
        {
            m_Data2Float = data2Float;
        }

        public void SetData3Float(float[] data3Float)
        {
            m_Data3Float = data3Float;
        }

        public void SetNumberOfBuckets(int numberOfBuckets)
        {
            m_NumberOfBuckets = numberOfBuckets;
        }

        public void SetADCOverRange(bool aDCOverRange)
        {
            m_ADCOverRange = aDCOverRange;
        }
    }

    /// <summary>The detected data with the settings the acquisition was made with.</summary>
    [Serializable]
    public class CompleteEventArgs : NewDataEventArgs
    {
        /// <summary>
        /// CompleteEventArgs inherits all the data arrays and NumberOfBuckets, so a single object
        /// carries both the data and the settings that were used. AcquisitionPoints is a separate
        /// field from NumberOfBuckets, with its own setter.
        /// </summary>
        private int m_AcquisitionPoints;
        private double m_ActualAcquisitionTime;
        private double m_ActualAcquisitionBW;

        public int AcquisitionPoints
        {
            get { return m_AcquisitionPoints; }
        }

        public double ActualAcquisitionTime
        {
            get { return m_ActualAcquisitionTime; }
        }

        public double ActualAcquisitionBW
        {
            get { return m_ActualAcquisitionBW; }
        }

        public void SetAcquisitionPoints(int acquisitionPoints)
        {
            m_AcquisitionPoints = acquisitionPoints;
        }

        public void SetActualAcquisitionTime(double actualAcquisitionTime)
        {
            m_ActualAcquisitionTime = actualAcquisitionTime;
        }

        public void SetActualAcquisitionBW(double actualAcquisitionBW)
        {
            m_ActualAcquisitionBW = actualAcquisitionBW;
        }
    }

    /// <summary>
    /// The args parameter is typed object, so a handler must cast it to the args type it expects.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    /// <summary>
    /// Has the same signature as CompleteEventHandler, but the two delegate types do not convert to
    /// each other.
    /// </summary>
    public delegate void NewDataEventHandler(object sender, object args);

    /// <summary>
    /// Complete and NewData use this namespace's delegates. Trigger takes the plain EventHandler.
    /// Each Add and Remove takes a Guid with the handler.
    /// </summary>
    public interface IPowerAcquisitionEventsAlgorithm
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

namespace Agilent.Physics
{
    /// <summary>Auxiliary IF output of the receiver.</summary>
    public enum AuxIFOutType
    {
    }

    /// <summary>Loop bandwidth of the lock to an external frequency reference.</summary>
    public enum ExternalReferenceLockBWType
    {
    }
}
