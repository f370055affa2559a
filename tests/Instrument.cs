/*
 * Provides the shared test fixtures. Instrument pairs the singleton SAHardwareControlFactory with
 * a new PhysicsServer, and TraceRecorder collects trace output at a chosen level. Because the
 * factory is one shared instance, Simulated constructs it for each test and Dispose shuts it down.
 * The assembly attribute turns off parallel test runs, so two tests never use the factory at the
 * same time.
 */
using System;
using System.Diagnostics;
using System.Text;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAHardwareControl.Tests
{
    /// <summary>The instrument as the host starts it: the factory constructed, a PhysicsServer serving requests.</summary>
    internal sealed class Instrument : IDisposable
    {
        /// <summary>
        /// Each access reads the singleton, so every Instrument sees whatever the last Construct
        /// set up.
        /// </summary>
        public SAHardwareControlFactory Factory => SAHardwareControlFactory.Instance;

        public HardwareManager Hardware => Factory.HardwareManager;

        public PhysicsServer Server { get; } = new PhysicsServer();

        /// <summary>Constructs the simulated instrument E66SIM.</summary>
        public static Instrument Simulated()
        {
            // Construct runs before the Instrument object exists, so the returned object wraps a
            // factory that is already set up.
            SAHardwareControlFactory.Instance.Construct("", "E66SIM", "receiver", new string[0], 0);
            return new Instrument();
        }

        public T Serve<T>(string request, IPhysicsParameters parameters) where T : class
        {
            // The direct cast throws InvalidCastException if the request answers with a different
            // event type.
            return (T)Server.Serve(request, parameters);
        }

        public void Dispose()
        {
            Factory.Shutdown();
        }
    }

    /// <summary>Records what the physics traces at a trace level until disposed, which restores the trace level.</summary>
    internal sealed class TraceRecorder : TraceListener
    {
        private readonly StringBuilder m_Text = new StringBuilder();
        /// <summary>
        /// The field initializer runs before the constructor body changes the level, so this holds
        /// the level in effect before recording, which Dispose restores.
        /// </summary>
        private readonly SourceLevels m_Level = PhysicsTrace.TraceLevel;

        public TraceRecorder(SourceLevels level)
        {
            Trace.Listeners.Add(this);
            PhysicsTrace.TraceLevel = level;
        }

        public string Text => m_Text.ToString();

        public override void Write(string message)
        {
            m_Text.Append(message);
        }

        public override void WriteLine(string message)
        {
            m_Text.AppendLine(message);
        }

        protected override void Dispose(bool disposing)
        {
            PhysicsTrace.TraceLevel = m_Level;
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
