using System;
using System.Collections.Generic;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;

namespace Agilent.SAPhysics.CapturePlayback
{
    /// <summary>Where a capture's data come from.</summary>
    public enum CapturePlaybackDataSourceEnum
    {
        /// <summary>
        /// First member, so value 0 and the default of any unset data-source field.
        /// </summary>
        IQFromReceiver,
        SourceSpecial
    }

    /// <summary>What a CapturePlayback request does. Versions name the read Read, READ and FillBuffer.</summary>
    public enum OperationEnum
    {
        /// <summary>
        /// READ is 0, so it is the default Operation of a new CapturePlaybackParameters.
        /// </summary>
        READ,
        /// <summary>
        /// Read and FillBuffer are aliases with the same value 0. Nothing can tell them apart, and
        /// a switch cannot list two of them as separate case labels.
        /// </summary>
        Read = READ,
        FillBuffer = READ,
        /// <summary>
        /// FIND follows FillBuffer, which equals READ, so FIND is 1 and REMOVE is 2.
        /// </summary>
        FIND,
        REMOVE
    }

    /// <summary>
    /// Format of the data a read returns: doubles, floats, or the client's buffers of the DataMarshallingObject.
    /// Versions name the doubles Double, IQPairsDouble and DataDouble, the client's buffers DataClient and Uncorrected.
    /// </summary>
    public enum DataFormatEnum
    {
        /// <summary>
        /// DataDouble is 0 and the default format. Double and IQPairsDouble are the same value.
        /// </summary>
        DataDouble,
        Double = DataDouble,
        IQPairsDouble = DataDouble,
        /// <summary>
        /// Counting resumes after IQPairsDouble (0), so DataFloat is 1, DataClient is 2, and
        /// Uncorrected aliases 2.
        /// </summary>
        DataFloat,
        DataClient,
        Uncorrected = DataClient
    }

    /// <summary>A capture stored in the receiver's capture memory.</summary>
    [Serializable]
    public partial class Capture
    {
        /// <param name="acquisitionPoints">Points of each channel.</param>
        /// <param name="offset">Offset of each channel's first point in the captured data.</param>
        /// <param name="gainCompensation">Factor from each channel's captured data to calibrated I/Q.</param>
        /// <param name="enabledChannels">Which channels hold data.</param>
        public Capture(int[] acquisitionPoints, int[] offset, double[] gainCompensation, bool[] enabledChannels,
            CapturePlaybackDataSourceEnum dataSource, Guid captureID, string captureName, Guid resourceHandle)
        {
            // The arrays are stored by reference, not copied, so later changes by the caller show
            // in the capture. The per-channel arrays are read with the same channel index.
            AcquisitionPoints = acquisitionPoints;
            Offset = offset;
            GainCompensation = gainCompensation;
            EnabledChannels = enabledChannels;
            DataSource = dataSource;
            CaptureID = captureID;
            CaptureName = captureName;
            ResourceHandle = resourceHandle;
        }

        public Guid CaptureID { get; set; }

        public string CaptureName { get; set; }

        /// <summary>Handle of the resource lock the capture was made under.</summary>
        public Guid ResourceHandle { get; set; }

        public int[] AcquisitionPoints { get; set; }

        public int[] Offset { get; set; }

        public double[] GainCompensation { get; set; }

        public bool[] EnabledChannels { get; set; }

        public CapturePlaybackDataSourceEnum DataSource { get; set; }
    }

    [Serializable]
    public partial class CapturePlaybackParameters : PhysicsParameters
    {
        public OperationEnum Operation { get; set; }

        public DataFormatEnum DataFormat { get; set; }

        /// <summary>The capture to read, find or remove; FIND without id and name ("") finds all.</summary>
        public Guid CaptureID { get; set; }

        /// <summary>
        /// Starts non-null, so a request that never sets a name carries no null name.
        /// </summary>
        public string CaptureName { get; set; } = "";

        /// <summary>Handle of the resource lock the capture was made under.</summary>
        public Guid ResourceHandle { get; set; }

        public int Channel { get; set; }

        /// <summary>First I/Q pair to read.</summary>
        public long Offset { get; set; }

        /// <summary>I/Q pairs to read.</summary>
        public long Length { get; set; }

        /// <summary>The client's buffers a DataClient read fills, each naming its capture, channel, offset and length.</summary>
        public DataMarshallingObject DataMarshallingObject { get; set; }
    }

    [Serializable]
    public partial class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// Every field keeps its default (false, null or 0) until its Set method is called. A
        /// reader cannot tell an unset value from a set one.
        /// </summary>
        private bool m_SuccessfulOperation;
        private double[] m_Data;
        private float[] m_DataFloat;
        private long m_DataLength;
        private DataFormatEnum m_DataFormat;
        private bool m_ADCOverRange;
        private List<Capture> m_CapturesFound;

        public bool SuccessfulOperation
        {
            get { return m_SuccessfulOperation; }
        }

        /// <summary>Interleaved I, Q of a DataDouble read; DataLength pairs are valid.</summary>
        public double[] Data
        {
            get { return m_Data; }
        }

        public float[] DataFloat
        {
            get { return m_DataFloat; }
        }

        public long DataLength
        {
            get { return m_DataLength; }
        }

        public DataFormatEnum DataFormat
        {
            get { return m_DataFormat; }
        }

        public bool ADCOverRange
        {
            get { return m_ADCOverRange; }
        }

        /// <summary>
        /// Returns the stored list itself, so changes through it alter this result.
        /// </summary>
        public List<Capture> CapturesFound
        {
            get { return m_CapturesFound; }
        }

        /// <summary>
        /// The values are set through methods, so the properties stay read-only to clients.
        /// </summary>
        public void SetSuccessfulOperation(bool successfulOperation)
        {
            m_SuccessfulOperation = successfulOperation;
        }

        public void SetData(double[] data)
        {
            m_Data = data;
        }

        public void SetDataFloat(float[] dataFloat)
        {
            m_DataFloat = dataFloat;
        }

        public void SetDataLength(long dataLength)
        {
            m_DataLength = dataLength;
        }

        public void SetDataFormat(DataFormatEnum dataFormat)
        {
            m_DataFormat = dataFormat;
        }

        public void SetADCOverRange(bool adcOverRange)
        {
            m_ADCOverRange = adcOverRange;
        }

        public void SetCapturesFound(List<Capture> capturesFound)
        {
            m_CapturesFound = capturesFound;
        }
    }

    /// <summary>
    /// args is typed object, so handlers must cast it to CompleteEventArgs.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public interface ICapturePlaybackEventsAlgorithm
    {
        /// <summary>
        /// guid is stored with the handler and decides which requests' completions reach it.
        /// </summary>
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }

    /// <summary>A client's CapturePlayback request: its parameters, set through the request's properties.</summary>
    public partial class CapturePlaybackRequest
    {
        /// <summary>
        /// Created once and never replaced. Every property below writes into this one object, and
        /// PhysicsParameters hands out that same instance.
        /// </summary>
        private readonly CapturePlaybackParameters m_Parameters = new CapturePlaybackParameters();

        public CapturePlaybackParameters PhysicsParameters
        {
            get { return m_Parameters; }
        }

        public OperationEnum Operation
        {
            get { return m_Parameters.Operation; }
            set { m_Parameters.Operation = value; }
        }

        public DataFormatEnum DataFormat
        {
            get { return m_Parameters.DataFormat; }
            set { m_Parameters.DataFormat = value; }
        }

        public Guid ResourceHandle
        {
            get { return m_Parameters.ResourceHandle; }
            set { m_Parameters.ResourceHandle = value; }
        }

        public Guid CaptureID
        {
            get { return m_Parameters.CaptureID; }
            set { m_Parameters.CaptureID = value; }
        }

        public int Channel
        {
            get { return m_Parameters.Channel; }
            set { m_Parameters.Channel = value; }
        }

        public long Offset
        {
            get { return m_Parameters.Offset; }
            set { m_Parameters.Offset = value; }
        }

        public long Length
        {
            get { return m_Parameters.Length; }
            set { m_Parameters.Length = value; }
        }

        public DataMarshallingObject DataMarshallingObject
        {
            get { return m_Parameters.DataMarshallingObject; }
            set { m_Parameters.DataMarshallingObject = value; }
        }
    }
}
