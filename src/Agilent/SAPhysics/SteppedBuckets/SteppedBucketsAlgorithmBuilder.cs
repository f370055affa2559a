/*
 * Builds SteppedBuckets algorithms for a physics server: the regular path builds one instance and
 * returns it on every later call, while the internal-use path always makes a new one.
 */
using System.Collections;
using System.Resources;

using Agilent.Physics;
using Agilent.SAPhysics;

namespace Agilent.SAPhysics.SteppedBuckets
{
    //
    // Creates the SteppedBuckets algorithm
    //
    [Request( "SteppedBuckets" )]
    public class SteppedBucketsAlgorithmBuilder : Agilent.Physics.PhysicsAlgorithmBuilder
    {
        #region Constructors

        public SteppedBucketsAlgorithmBuilder()
        {
            // Null marks that no algorithm has been built yet.
            m_Algorithm = null;
        }
        #endregion

        #region Protected Data

        protected IPhysicsAlgorithm m_Algorithm;

        #endregion

        #region Public methods

        //
        // public method to construct the algorithm.
        //
        public override IPhysicsAlgorithm ConstructAlgorithm( Agilent.Physics.PhysicsServer server )
        {
            // Only the first call's server is used; later calls get that same instance even if
            // they pass a different server.
            if ( m_Algorithm == null ) m_Algorithm = new SteppedBucketsAlgorithm( server );
            return m_Algorithm;
        }

        //
        // public method to construct the algorithm.
        //
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse( Agilent.Physics.PhysicsServer server ,Hashtable args)
        {
            // The args are not read, and the result is never stored in m_Algorithm.
            return new SteppedBucketsAlgorithm( server );
        }
        #endregion
    }
}
