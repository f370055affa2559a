using Agilent.Physics;
using System.Collections;

namespace Agilent.SAPhysics.PowerRanging
{
    /// <summary>
    /// This class is used by the physics server to instantiate the PowerRanging
    /// algorithm.
    /// </summary>
    [Request("PowerRanging")]
    public class PowerRangingAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        #region Private Members
        protected IPhysicsAlgorithm m_Algorithm;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public PowerRangingAlgorithmBuilder()
            : base()
        {
            m_Algorithm = null;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Construct an instance of the PowerRangingAlgorithm class.
        /// </summary>
        /// <param name="server">
        /// The instance of the PhysicsServer class which is requesting allocation
        /// of an algorithm.
        /// </param>
        /// <returns>
        /// An instance of the PowerRangingAlgorithm class.
        /// </returns>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // The first call creates the algorithm, and every later call returns that same
            // instance. All requests through this builder therefore share its handler table and
            // last results.
            if (null == m_Algorithm)
            {
                m_Algorithm = new PowerRangingAlgorithm(server);
            }
            return m_Algorithm;
        }
        

        /// <summary>
        /// Construct an instance of the PowerRangingAlgorithm class.
        /// </summary>
        /// <param name="server">
        /// The instance of the PhysicsServer class which is requesting allocation
        /// of an algorithm.
        /// </param>
        /// <param name="args">This parameter is ignored.</param>
        /// <returns>
        /// An instance of the PowerRangingAlgorithm class.
        /// </returns>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(
            PhysicsServer server, Hashtable args)
        {
            // Always a new instance rather than the cached one, so internal use gets its own
            // handlers and outputs.
            return new PowerRangingAlgorithm(server);
        }
        #endregion
    }
}
