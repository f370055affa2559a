// Stand-in for the PhysicsServer host's acquisition framework: the phases of an acquisition (Setup, Arm,
// CompleteAcquisition), the return data and its chunked transfer, execution by another algorithm
// (InternalExecute), the hardware synchronization flag, the client side buffers, numbered errors and
// warnings, and the trigger events every acquisition algorithm publishes.
using System;
using System.Text;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.DSPSignal;

namespace Agilent.Physics
{
    public delegate void WaitForTriggerEventHandler(object sender, object args);

    public delegate void WaitingToArmTriggerEventHandler(object sender, object args);

    /// <summary>Whether an acquisition is waiting for its trigger.</summary>
    [Serializable]
    public class WaitForTriggerEventArgs : EventArgs
    {
        public WaitForTriggerEventArgs(bool waitForTriggerState)
        {
            WaitForTriggerState = waitForTriggerState;
        }

        public bool WaitForTriggerState { get; private set; }
    }

    /// <summary>Codes of the numbered warnings.</summary>
    public enum PhysicsWarningCode
    {
        Timeout
    }

    public partial interface IPhysicsParameters
    {
        object Clone();
    }

    public abstract partial class PhysicsAlgorithm
    {
        private bool m_SyncWithHWRequired = true;

        /// <summary>What the last execution returns to its caller.</summary>
        protected object m_returnData;

        /// <summary>The algorithm's own handler of its wait for trigger events.</summary>
        protected WaitForTriggerEventHandler m_waitForTriggerHandler;

        /// <summary>Elements of double data sent to a remote client per call.</summary>
        protected int ChunkSize
        {
            get { return 1048576; }
        }

        /// <summary>Elements of float data sent to a remote client per call.</summary>
        protected int ChunkSizeFloat
        {
            get { return 2097152; }
        }

        /// <summary>True when the hardware must be set up from the parameters again; the server sets it for every request.</summary>
        public bool SyncWithHWRequired
        {
            get { return m_SyncWithHWRequired || AlwaysSyncWithHW; }
            set { m_SyncWithHWRequired = value; }
        }

        /// <summary>The algorithm sets the hardware up on every execution.</summary>
        public bool AlwaysSyncWithHW { get; set; }

        /// <summary>Sets the hardware up for an acquisition; returns its id, 0 when it cannot be made.</summary>
        public virtual int Setup(IPhysicsParameters parameters)
        {
            return 0;
        }

        /// <summary>Starts the acquisition that Setup returned the id of.</summary>
        public virtual void Arm(int acquisitionID)
        {
        }

        /// <summary>Waits for the acquisition and makes its results; false when it failed.</summary>
        public virtual bool CompleteAcquisition(IPhysicsParameters parameters, int acquisitionID)
        {
            return true;
        }

        /// <summary>The elements of the result data from index on that go to a remote client in one call.</summary>
        public virtual double[] GetNextChunk(int index, int pointsToCopy)
        {
            return null;
        }

        protected virtual object GetReturnData()
        {
            return m_returnData;
        }

        /// <summary>Executes a request for another algorithm, under that algorithm's abort handler, and returns the result.</summary>
        public object InternalExecute(IPhysicsParameters parameters, AbortHandler abortHandler, bool syncWithHWRequired)
        {
            m_currentAbortHandler = abortHandler;
            SyncWithHWRequired = syncWithHWRequired;
            ClearErrorInfo();
            Execute(parameters);
            return GetReturnData();
        }

        /// <summary>Reports an error of the host's numbered errors.</summary>
        public void insertError(int errorCode, string source, string context, string message)
        {
            insertError(ReportEnumType.Error, string.Format("{0} {1}: {2} - {3}", source, errorCode, context, message));
        }

        /// <summary>Reports a warning of the host's numbered warnings.</summary>
        public void insertWarning(int warningCode, string source, string context, string message)
        {
            insertWarning(ReportEnumType.WarningError, string.Format("{0} {1}: {2} - {3}", source, warningCode, context, message));
        }

        /// <summary>True when the client side buffer is an array of doubles or floats of at least length elements; else says why.</summary>
        protected bool VerifyClientSideBuffer(ClientSideBuffer buffer, int length, int index, ref StringBuilder errors)
        {
            Array clientBuffer = buffer == null ? null : buffer.ClientBuffer as Array;
            if (!(clientBuffer is double[]) && !(clientBuffer is float[]))
            {
                errors.AppendLine(string.Format("ClientSideBuffer {0} is not an array of doubles or floats", index));
                return false;
            }
            if (clientBuffer.Length < length)
            {
                errors.AppendLine(string.Format("ClientSideBuffer {0} holds {1} elements, {2} needed", index, clientBuffer.Length, length));
                return false;
            }
            return true;
        }

        /// <summary>Makes the client's buffer the signal's buffer, so that the acquisition writes into it.</summary>
        protected void AssignClientSideBuffer(IQSignal signal, object clientBuffer, int length)
        {
            if (clientBuffer is double[])
            {
                signal.AssignDataBuffer((double[])clientBuffer, length);
            }
            else
            {
                signal.AssignDataBuffer((float[])clientBuffer, length);
            }
        }

        /// <summary>Copies length elements of the source into the client's buffer (double[] or float[]).</summary>
        protected void UpdateClientSideBuffer(double[] source, int sourceOffset, object clientBuffer, int destinationOffset, int length)
        {
            double[] doubles = clientBuffer as double[];
            if (doubles != null)
            {
                Array.Copy(source, sourceOffset, doubles, destinationOffset, length);
                return;
            }
            float[] floats = (float[])clientBuffer;
            for (int i = 0; i < length; i++)
            {
                floats[destinationOffset + i] = (float)source[sourceOffset + i];
            }
        }

        protected void UpdateClientSideBuffer(float[] source, int sourceOffset, object clientBuffer, int destinationOffset, int length)
        {
            float[] floats = clientBuffer as float[];
            if (floats != null)
            {
                Array.Copy(source, sourceOffset, floats, destinationOffset, length);
                return;
            }
            double[] doubles = (double[])clientBuffer;
            for (int i = 0; i < length; i++)
            {
                doubles[destinationOffset + i] = source[sourceOffset + i];
            }
        }
    }
}
