using System;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAHardwareControl.Tests
{
    /// <summary>The instrument as the host starts it: the factory constructed, a PhysicsServer serving requests.</summary>
    internal sealed class Instrument : IDisposable
    {
        public SAHardwareControlFactory Factory => SAHardwareControlFactory.Instance;

        public HardwareManager Hardware => Factory.HardwareManager;

        public PhysicsServer Server { get; } = new PhysicsServer();

        /// <summary>Constructs the simulated instrument E66SIM.</summary>
        public static Instrument Simulated()
        {
            SAHardwareControlFactory.Instance.Construct("", "E66SIM", "receiver", new string[0], 0);
            return new Instrument();
        }

        public T Serve<T>(string request, IPhysicsParameters parameters) where T : class
        {
            return (T)Server.Serve(request, parameters);
        }

        public void Dispose()
        {
            Factory.Shutdown();
        }
    }
}
