/*
 * Registered under the request name "CapturePlayback". ConstructAlgorithm builds one
 * CapturePlaybackAlgorithm on its first call and returns it afterwards, while
 * ConstructAlgorithmForInternalUse builds a fresh one on every call and ignores args. Both give
 * the algorithm CaptureManager.Instance.
 */
using System.Collections;
using Agilent.Physics.Logging;
using Agilent.Physics;
using Agilent.SAPhysics.CapturePlayback;
using HADS;

namespace Agilent.SAPhysics.CapturePlayback
{
    [RequestAttribute("CapturePlayback")]
    public class CapturePlaybackAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;

        public CapturePlaybackAlgorithmBuilder()
        {
            m_Algorithm = null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            if (m_Algorithm == null)
            {
                // The cached algorithm keeps this manager and the first server for every later
                // call.
                CaptureManager captureMgr = CaptureManager.Instance;
                m_Algorithm = new CapturePlaybackAlgorithm(server, captureMgr);
            }

            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server,
                                                                           Hashtable args)
        {
            CaptureManager captureMgr = CaptureManager.Instance;
            return new CapturePlaybackAlgorithm(server, captureMgr);
        }
    }
}
