// Stand-in for the PhysicsServer host's request factory (Agilent.Physics.PhysicsRequestFactory), its part
// that builds the client request wrapper of a request name: the product's <name>Request class, which holds
// the request's parameters.
using System;

namespace Agilent.Physics
{
    public partial class PhysicsRequestFactory
    {
        public object ConstructRequest(string requestName)
        {
            foreach (Type type in typeof(PhysicsRequestFactory).Assembly.GetExportedTypes())
            {
                if (type.Name == requestName + "Request" && type.GetConstructor(Type.EmptyTypes) != null)
                {
                    return Activator.CreateInstance(type);
                }
            }
            throw new ArgumentException("Unknown request: " + requestName);
        }
    }
}
