// Stand-in for the PhysicsServer host's acquisition steps of PhysicsAlgorithm (Setup, Arm, CompleteAcquisition
// and the data an acquisition returns), as the source requests use them.
namespace Agilent.Physics
{
    public abstract partial class PhysicsAlgorithm
    {
        /// <summary>Sets the hardware up for the request; 0 when it failed.</summary>
        public virtual int Setup(IPhysicsParameters parameters)
        {
            return 0;
        }

        /// <summary>Starts the transaction that Setup prepared.</summary>
        public virtual void Arm(int transactionId)
        {
        }

        /// <summary>Finishes the transaction; false when it did not complete.</summary>
        public virtual bool CompleteAcquisition(IPhysicsParameters parameters, int transactionId)
        {
            return true;
        }
    }
}
