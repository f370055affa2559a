using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.DSPSignal
{
    /// <summary>Element type of a signal's samples.</summary>
    public enum DataType
    {
        DOUBLE,
        /// <summary>
        /// Double shares DOUBLE's value, and the members after it count on from that value, so
        /// FLOAT is the next one.
        /// </summary>
        Double = DOUBLE,
        FLOAT,
        ShortInt,
        INT
    }

    /// <summary>The samples of a signal: Length elements of Buffer from Offset on, in room for Capacity elements.</summary>
    public class SignalData
    {
        /// <summary>
        /// Capacity counts elements of Buffer from Offset on; Length stays within it.
        /// </summary>
        public SignalData(Array buffer, int offset, int length, DataType dataType, int capacity)
        {
            Buffer = buffer;
            Offset = offset;
            Length = length;
            DataType = dataType;
            Capacity = capacity;
        }

        public Array Buffer { get; private set; }

        public int Offset { get; private set; }

        /// <summary>
        /// Settable inside the assembly so SetData can change the sample count without
        /// reallocating.
        /// </summary>
        public int Length { get; internal set; }

        public DataType DataType { get; private set; }

        public int Capacity { get; private set; }
    }

    /// <summary>A record of samples in time, held in a buffer the signal is given or allocates.</summary>
    public class TimeRecordSignal
    {
        public SignalData Data { get; protected set; }

        /// <summary>The buffer of a signal of doubles.</summary>
        public double[] DefaultData
        {
            // Also null for a signal whose buffer holds floats or ints.
            get { return Data == null ? null : Data.Buffer as double[]; }
        }

        public void AssignDataBuffer(double[] buffer, int length)
        {
            // Capacity is the whole buffer, so SetData reuses it for up to buffer.Length samples.
            Data = new SignalData(buffer, 0, length, DataType.DOUBLE, buffer.Length);
        }

        public void AssignDataBuffer(float[] buffer, int length)
        {
            Data = new SignalData(buffer, 0, length, DataType.FLOAT, buffer.Length);
        }

        /// <summary>
        /// Writes samples into the signal's buffer, converted to its element type. A signal whose buffer
        /// has no room for them allocates a new one.
        /// </summary>
        public void SetData(double[] samples)
        {
            // A buffer with room is reused and keeps its element type; only a missing or short one
            // is replaced through Allocate.
            if (Data == null || Data.Capacity < samples.Length)
            {
                Data = Allocate(samples.Length);
            }
            switch (Data.DataType)
            {
                case DataType.DOUBLE:
                    Array.Copy(samples, 0, Data.Buffer, Data.Offset, samples.Length);
                    break;
                case DataType.FLOAT:
                    float[] floats = (float[])Data.Buffer;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        floats[Data.Offset + i] = (float)samples[i];
                    }
                    break;
                default:
                    int[] ints = (int[])Data.Buffer;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        // Math.Round rounds halves to even: 2.5 gives 2, and 3.5 gives 4.
                        ints[Data.Offset + i] = (int)Math.Round(samples[i]);
                    }
                    break;
            }
            // Set after the write, so Length follows the sample count while Capacity stays the
            // same.
            Data.Length = samples.Length;
        }

        /// <summary>
        /// Subclasses override this to take room from their pool and to choose the element type.
        /// </summary>
        protected virtual SignalData Allocate(int length)
        {
            return new SignalData(new double[length], 0, length, DataType.DOUBLE, length);
        }
    }

    /// <summary>Interleaved I, Q samples of an acquisition.</summary>
    public class IQSignal : TimeRecordSignal
    {
        private readonly SegmentedMemoryPool<double> m_Pool;

        public IQSignal(SegmentedMemoryPool<double> pool)
        {
            m_Pool = pool;
        }

        /// <summary>Takes the samples of an ADC signal: real numbers, one per ADC sample.</summary>
        public void CopyFrom(ADCSignal source)
        {
            // Array.Copy widens each ADC count to double here.
            double[] samples = new double[source.Data.Length];
            Array.Copy(source.Data.Buffer, source.Data.Offset, samples, 0, samples.Length);
            SetData(samples);
        }

        protected override SignalData Allocate(int length)
        {
            ArraySegmentEx<double> segment = m_Pool.GetSegment(length);
            // Capacity takes the segment's full length, so later SetData calls of up to that many
            // samples reuse the segment.
            return new SignalData(segment.Array, segment.Offset, length, DataType.DOUBLE, segment.Length);
        }
    }

    /// <summary>Samples of the ADC, in ADC counts.</summary>
    public class ADCSignal : TimeRecordSignal
    {
        private readonly SegmentedMemoryPool<int> m_Pool;

        public ADCSignal(SegmentedMemoryPool<int> pool)
        {
            m_Pool = pool;
        }

        public ADCSignal(int points, SegmentedMemoryPool<int> pool) : this(pool)
        {
            // Data exists from construction, with Length equal to points.
            Data = Allocate(points);
        }

        protected override SignalData Allocate(int length)
        {
            ArraySegmentEx<int> segment = m_Pool.GetSegment(length);
            return new SignalData(segment.Array, segment.Offset, length, DataType.INT, segment.Length);
        }
    }
}
