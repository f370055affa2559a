// Stand-in for the PhysicsServer host's alignment service: it builds each alignment by name with the
// builder registered for "Alignment", and takes results algorithms hand it outside their own complete.
using System;

namespace Agilent.Physics
{
    public class RequestCompleteEventArgs : EventArgs
    {
        public RequestCompleteEventArgs(Guid client, Guid requestId, PhysicsResultEventArgs result)
        {
            Client = client;
            RequestID = requestId;
            Result = result;
        }

        public Guid Client { get; private set; }

        public Guid RequestID { get; private set; }

        public PhysicsResultEventArgs Result { get; private set; }
    }

    public partial class PhysicsServer
    {
        /// <summary>Raised when an algorithm hands a result outside its own complete.</summary>
        public event EventHandler<RequestCompleteEventArgs> RequestCompleted;

        public void OnRequestComplete(IPhysicsAlgorithm algorithm, RequestCompleteEventArgs args)
        {
            RequestCompleted?.Invoke(algorithm, args);
        }

        /// <summary>The algorithm of the named alignment; null when no module has it.</summary>
        public IPhysicsAlgorithm GetAlignment(string alignmentName)
        {
            PhysicsAlignmentAlgorithmBuilder builder = (PhysicsAlignmentAlgorithmBuilder)GetBuilder("Alignment");
            PhysicsAlgorithm algorithm = builder.ConstructAlgorithm(this, alignmentName) as PhysicsAlgorithm;
            if (algorithm != null)
            {
                algorithm.m_myBuilder = builder;
            }
            return algorithm;
        }
    }
}
