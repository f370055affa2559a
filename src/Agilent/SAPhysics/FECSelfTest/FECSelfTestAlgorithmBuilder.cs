/*
 * Builder registered for the "FECSelfTest" request. ConstructAlgorithm creates one
 * FECSelfTestAlgorithm on its first call and returns that same instance afterwards, while
 * ConstructAlgorithmForInternalUse returns a new instance on every call and ignores args.
 */
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.FECSelfTest
{
        [RequestAttribute("FECSelfTest")]
        public class FECSelfTestAlgorithmBuilder : PhysicsAlgorithmBuilder
        {
                protected IPhysicsAlgorithm m_Algorithm;

                public FECSelfTestAlgorithmBuilder() : base()
                {
                        m_Algorithm = null;
                }

                public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
                {
                        if (m_Algorithm == null)
                        {
                                m_Algorithm 
                                   = new FECSelfTestAlgorithm(server);
                        }
                        return m_Algorithm;
                }

                public override IPhysicsAlgorithm 
                   ConstructAlgorithmForInternalUse(PhysicsServer server, 
                                                    Hashtable args)
                {
                        return new FECSelfTestAlgorithm(server);
                }
        }
}
