// Stand-in for the PhysicsServer host: the request name under which the server built an algorithm.
using System.Collections.Generic;

namespace Agilent.Physics
{
    public partial class PhysicsServer
    {
        private readonly Dictionary<IPhysicsAlgorithm, string> m_RequestNames = new Dictionary<IPhysicsAlgorithm, string>();

        private IPhysicsAlgorithm RememberRequestName(IPhysicsAlgorithm algorithm, string requestName)
        {
            lock (m_RequestNames)
            {
                m_RequestNames[algorithm] = requestName;
            }
            return algorithm;
        }

        /// <summary>The request name the algorithm was built for; its type name when the server did not build it.</summary>
        public string GetRequestName(IPhysicsAlgorithm algorithm)
        {
            string name;
            lock (m_RequestNames)
            {
                if (algorithm != null && m_RequestNames.TryGetValue(algorithm, out name))
                {
                    return name;
                }
            }
            return algorithm == null ? "" : algorithm.GetType().Name;
        }
    }
}
