using System.Collections;
using System.Runtime.Remoting;
using Agilent.Physics;

namespace Agilent.SAPhysics.NoiseSource
{
    /// <summary>
    /// This class builds the algorithm
    /// </summary>
    [Agilent.Physics.Request("NoiseSource")]
    public class NoiseSourceAlgorithmBuilder : Agilent.Physics.PhysicsAlgorithmBuilder
    {

        #region Constructors
        /// <summary>
        /// Default constructor.  Clears the protected member variables.
        /// </summary>
        public NoiseSourceAlgorithmBuilder()
        {
            // Null means no algorithm has been built yet, which is what ConstructAlgorithm checks.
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
            // Only the first call creates the algorithm. Later calls return that same instance and
            // ignore the server passed to them.
            if (m_Algorithm == null)
            {
                m_Algorithm = new NoiseSourceAlgorithm(server);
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
            // Always a fresh instance that is never stored in m_Algorithm, so an internal caller
            // does not share the cached one. The args table is not read.
            return new NoiseSourceAlgorithm(server);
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
