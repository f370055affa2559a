// The start program: does the host's part and no more. Constructs the factory on the simulated
// instrument E66SIM, prints whether the hardware was verified, the construction errors and the
// registered request names, serves one request through the PhysicsServer stand-in, prints what the
// client received, and shuts down.
using System;
using System.Linq;
using Agilent.Physics;
using Agilent.SAPhysics.VersionInformation;

namespace Example
{
    internal static class Program
    {
        private static int Main()
        {
            SAHardwareControlFactory factory = SAHardwareControlFactory.Instance;
            factory.Construct("", "E66SIM", "receiver", new string[0], 0);
            try
            {
                Console.WriteLine("HardwareVerified: " + factory.HardwareVerified);
                Console.WriteLine("ConstructionErrors: " + factory.ConstructionErrors);
                Console.WriteLine("Requests: " + string.Join(", ", factory.AlgorithmBuilders.Keys.Cast<string>().OrderBy(n => n)));

                PhysicsServer server = new PhysicsServer();
                VersionInformationParameters parameters = new VersionInformationParameters { Command = CommandEnum.GET_INFORMATION };
                CompleteEventArgs result = (CompleteEventArgs)server.Serve("VersionInformation", parameters);
                Console.WriteLine("VersionInformation GET_INFORMATION:");
                foreach (HardwareAssembly assembly in result.HardwareAssemblies)
                {
                    Console.WriteLine("  " + Describe(assembly.LocationInformation) + ": " + assembly.IdentificationInformation.HeaderString);
                }
                foreach (PhysicsInformation information in result.ResultInformation)
                {
                    Console.WriteLine("  " + information);
                }
            }
            finally
            {
                factory.Shutdown();
            }
            return 0;
        }

        private static string Describe(AssemblyLocation location)
        {
            if (location is PciBusLocation pci) return "PCI " + pci.DeviceName + " #" + pci.Instance;
            if (location is UsbLocation usb) return "USB " + usb.DeviceName + " #" + usb.Instance;
            if (location is SerialBusLocation serial) return "Serial bus address " + serial.SubAddress;
            return "unknown";
        }
    }
}
