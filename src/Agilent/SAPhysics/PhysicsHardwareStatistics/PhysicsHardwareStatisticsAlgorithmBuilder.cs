using System.Collections;
using System.Runtime.Remoting;
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{
    /// <summary>
    /// This class builds the PhysicsHardwareStatistics sub-algorithm
    /// </summary>
    [Agilent.Physics.Request("PhysicsHardwareStatistics")]
    public class PhysicsHardwareStatisticsAlgorithmBuilder : Agilent.Physics.PhysicsAlgorithmBuilder
    {

        #region Constructors
        /// <summary>
        /// Default constructor.  Clears the protected member variables.
        /// </summary>
        public PhysicsHardwareStatisticsAlgorithmBuilder()
        {
            // Null marks that no algorithm exists yet; ConstructAlgorithm depends on it to build
            // one.
            m_Algorithm = null;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Method used to contructct an algorithm
        /// </summary>
        /// <param name="server">Algorithm server to be used</param>
        /// <returns>Constructed algorithm</returns>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // The instance is built once and keeps the server from that first call. Every later
            // call returns it unchanged, whatever server is given.
            if (m_Algorithm == null)
            {
                m_Algorithm = new PhysicsHardwareStatisticsAlgorithm(server);
            }

            return m_Algorithm;

        }


        /// <summary>
        /// Method used to construct an algorithm.  This overload is used
        /// for creating an instance of an algorithm internally, i.e. form
        /// inside of another algorithm
        /// </summary>
        /// <param name="server">Physics server to be used</param>
        /// <param name="args">Optional Hashtable of arguments</param>
        /// <returns>Constructed algorithm</returns>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            // Each internal request gets a new instance, separate from the cached one in
            // m_Algorithm. The args table is ignored here.
            return new PhysicsHardwareStatisticsAlgorithm(server);
        }
        #endregion

        #region Protected Members
        /// <summary>
        /// Algorithm server to be used
        /// </summary>
        protected IPhysicsAlgorithm m_Algorithm;
        #endregion

    }

}
