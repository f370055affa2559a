using System;
using System.Collections.Generic;

namespace Agilent.SAPhysics.DataMarshalling
{
    /// <summary>A buffer of the client's (double[] or float[]) that an algorithm fills with results.</summary>
    [Serializable]
    public class ClientSideBuffer
    {
        public object ClientBuffer { get; set; }

        /// <summary>The capture whose data the buffer takes, its channel, first sample and number of samples.</summary>
        public Guid CaptureID { get; set; }

        public int Channel { get; set; }

        public long DataOffset { get; set; }

        public long DataLength { get; set; }

        /// <summary>The detector, from 1, whose data the buffer takes.</summary>
        public int Detector { get; set; }
    }

    public delegate void DataConsumedEventHandler(object sender, object args);

    [Serializable]
    public class DataConsumedEventArgs : EventArgs
    {
        private int m_LatestAcqAvailable;
        private bool m_AdcOverrange;

        /// <summary>
        /// Zero until SetLatestAcqAvailable is called.
        /// </summary>
        public int LatestAcqAvailable
        {
            get { return m_LatestAcqAvailable; }
        }

        public bool AdcOverrange
        {
            get { return m_AdcOverrange; }
        }

        public void SetLatestAcqAvailable(int latestAcqAvailable)
        {
            m_LatestAcqAvailable = latestAcqAvailable;
        }

        public void SetAdcOverrange(bool adcOverrange)
        {
            m_AdcOverrange = adcOverrange;
        }
    }

    /// <summary>The client's buffers an algorithm writes into, and the event that tells the client they are filled.</summary>
    public class DataMarshallingObject
    {
        private readonly List<ClientSideBuffer> m_ClientBuffers = new List<ClientSideBuffer>();

        public event DataConsumedEventHandler DataConsumed;

        /// <summary>
        /// This is the live list, not a copy, and buffers are added through it because the class
        /// has no add method.
        /// </summary>
        public List<ClientSideBuffer> ClientBuffers
        {
            get { return m_ClientBuffers; }
        }

        public ClientSideBuffer GetBuffer(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException.
            return m_ClientBuffers[index];
        }

        public void RemoveBuffer(int index)
        {
            m_ClientBuffers.RemoveAt(index);
        }

        public void ClearBuffers()
        {
            m_ClientBuffers.Clear();
        }

        public void FireDataConsumed(DataConsumedEventArgs args)
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // leave it null.
            DataConsumedEventHandler dataConsumed = DataConsumed;
            if (dataConsumed != null)
            {
                dataConsumed(this, args);
            }
        }
    }
}
