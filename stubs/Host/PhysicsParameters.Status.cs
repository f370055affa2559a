// Stand-in for the PhysicsServer host's parameter members that the status and capability requests read:
// the algorithm a request was made to, the client's version, IPhysicsParameters2 and Version.
using System;

namespace Agilent.Physics
{
    public partial interface IPhysicsParameters
    {
        /// <summary>The algorithm the server hands the parameters to; the server sets it.</summary>
        IPhysicsAlgorithm Algorithm { get; set; }

        /// <summary>The version of the client that made the request, when it tells it.</summary>
        Version ClientVersion { get; set; }
    }

    /// <summary>Parameters that can be copied for the debug push.</summary>
    public interface IPhysicsParameters2 : IPhysicsParameters, ICloneable
    {
    }

    public partial class PhysicsParameters : IPhysicsParameters2
    {
        [NonSerialized]
        private IPhysicsAlgorithm m_Algorithm;

        public IPhysicsAlgorithm Algorithm
        {
            get { return m_Algorithm; }
            set { m_Algorithm = value; }
        }

        public Version ClientVersion { get; set; }
    }

    /// <summary>Version of a client of the server.</summary>
    [Serializable]
    public class Version
    {
    }
}
