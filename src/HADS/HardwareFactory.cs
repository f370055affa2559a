/*
 * Holds one process-wide HardwareManager and drives it through Build, Bind, Init and Shutdown, in
 * that order. Build replaces the manager and creates hot-plug proxies after building the hardware.
 * Init starts the hot-plug monitor last, after initializing, storing capabilities and checking
 * explicit errors, and both of those final steps report to HadsErrorBuilder.Instance.
 */
using System.Collections.Generic;
using Agilent.Physics;
using Agilent.ObtPhysics;

namespace HADS
{
    /// <summary>
    /// Builds, binds, initializes and shuts down the hardware through one HardwareManager.
    /// </summary>
    public sealed class HardwareFactory
    {
        private static readonly HardwareFactory sm_Instance = new HardwareFactory();

        private HardwareFactory()
        {
        }

        public static HardwareFactory Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>The hardware built by the last Build; null before.</summary>
        public HardwareManager HardwareManager { get; private set; }

        public void Build(string path, string instrumentModel, string configName, string[] options, int debugLevel)
        {
            HardwareManager = new HardwareManager();
            HardwareManager.BuildHardware(path, instrumentModel, configName, options, debugLevel);
            HardwareManager.CreateHotPlugProxies();
        }

        public void Build(string path, string instrumentModel, string configName, string[] options,
            List<ConstructionSpecifier> TRXAddress, int debugLevel)
        {
            HardwareManager = new HardwareManager();
            HardwareManager.BuildHardware(path, instrumentModel, configName, options, TRXAddress, debugLevel);
            HardwareManager.CreateHotPlugProxies();
        }

        /// <summary>Connects the modules to the status reporter and the MPA.</summary>
        public void Bind()
        {
            // Bind and Init use HardwareManager without a null check, so calling either before
            // Build throws NullReferenceException.
            HardwareManager.BindHardware();
        }

        public void Init()
        {
            HardwareManager.InitHardware();
            HardwareManager.BuildAndStoreHardwareCapabilites();
            HardwareManager.CheckForExplictErrors(HadsErrorBuilder.Instance);
            HardwareManager.StartHotPlugMonitor(HadsErrorBuilder.Instance);
        }

        public void Shutdown()
        {
            // Before any Build there is nothing to stop; hot plug is shut down first, the reverse
            // of Init, which starts the monitor last.
            if (HardwareManager != null)
            {
                HardwareManager.HotPlugShutdown();
                HardwareManager.ShutdownHardware();
            }
        }
    }
}
