using Agilent.Physics;

namespace Agilent.SAPhysics.PowerServo
{
    /// <summary>
    /// This class is used by the physics server to instantiate the Power Servo
    /// algorithm. DO NOT MODIFY THIS CLASS.
    /// </summary>
    [Request("PowerServo")]
    public class PowerServoAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;
        /// <summary>
        /// Stays null until a nonzero queue is first requested.
        /// </summary>
        protected IPhysicsAlgorithm m_AlgorithmQueue2;


        /// <summary>
        /// Constructor.
        /// </summary>
        public PowerServoAlgorithmBuilder()
            : base()
        {
            m_Algorithm = null;
        }

        /// <summary>
        /// Construct an instance of the PowerServoAlgorithm class.
        /// </summary>
        /// <param name="server">
        /// The instance of the PhysicsServer class which is requesting allocation
        /// of an algorithm.
        /// </param>
        /// <returns>
        /// An instance of the PowerServoAlgorithm class.
        /// </returns>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            if (null == m_Algorithm)
            {
                // This cache is shared with the queue 0 path of the overload below, so both
                // overloads return the same instance for queue 0.
                m_Algorithm = new PowerServoAlgorithm(server, 0);
            }

            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, int queue = 0)
        {
             if (0 == queue)
             {
                 // q0
                 if (null == m_Algorithm)
                 {
                     m_Algorithm = new PowerServoAlgorithm(server, queue);
                 }
                 return m_Algorithm;
             }
             else
             {
                 // q2
                 if (null == m_AlgorithmQueue2)
                 {
                      // Any nonzero queue shares this one instance, so it keeps the queue value of
                      // the first nonzero request; a later call with a different nonzero queue
                      // gets that same instance back.
                      m_AlgorithmQueue2 = new PowerServoAlgorithm(server, queue);
                  }
                 return m_AlgorithmQueue2;
             }
        }

        
        /// <summary>
        /// Construct an instance of the PowerServoAlgorithm class.
        /// </summary>
        /// <param name="server">
        /// The instance of the PhysicsServer class which is requesting allocation
        /// of an algorithm.
        /// </param>
        /// <param name="args">This parameter is ignored.</param>
        /// <returns>
        /// An instance of the PowerServoAlgorithm class.
        /// </returns>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(
            PhysicsServer server, System.Collections.Hashtable args)
        {
            // This instance is never cached, so each call builds a new one, separate from the
            // queue instances.
            return new PowerServoAlgorithm(server, 0);
        }
    }
}
