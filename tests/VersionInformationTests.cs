/*
 * Tests the version-information service of a simulated instrument, and each test opens its own
 * instrument so that headers written by an update do not carry over. One helper reads every
 * hardware assembly and the other sends a replacement header. The update test writes a header,
 * reads it back, and then sends an unknown id.
 */
using System.Linq;
using Agilent.Physics;
using Agilent.SAPhysics.VersionInformation;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class VersionInformationTests
    {
        private static CompleteEventArgs GetInformation(Instrument instrument)
        {
            return instrument.Serve<CompleteEventArgs>("VersionInformation", new VersionInformationParameters { Command = CommandEnum.GET_INFORMATION });
        }

        private static CompleteEventArgs Update(Instrument instrument, string header)
        {
            // Only the header is filled in and no location is given, so the service must find the
            // target module from the header text alone.
            HardwareAssembly assembly = new HardwareAssembly { IdentificationInformation = new AssemblyEepromHeader { HeaderString = header } };
            return instrument.Serve<CompleteEventArgs>("VersionInformation",
                new VersionInformationParameters { Command = CommandEnum.UPDATE_ASSEMBLY, UpdatedAssembly = assembly });
        }

        [Fact]
        public void GetInformationListsTheControllerThenEveryModuleHeader()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                HardwareAssembly[] assemblies = GetInformation(instrument).HardwareAssemblies;

                // Assert.IsType checks that the first entry sits on the PCI bus and returns it
                // cast, so the controller must come first.
                PciBusLocation controller = Assert.IsType<PciBusLocation>(assemblies[0].LocationInformation);
                Assert.Equal("PXIe Controller", controller.DeviceName);
                // Filtering on serial bus location leaves out the controller, which sits on the
                // PCI bus.
                string[] moduleHeaders = assemblies.Where(a => a.LocationInformation is SerialBusLocation)
                    .Select(a => a.IdentificationInformation.HeaderString).ToArray();
                Assert.Contains("60,A.01,M9430A,SIM0001R,0,,Receiver RF Board,-,-", moduleHeaders);
                Assert.Contains("71,A.01,M9430A,SIM0003S,0,,Source Digital Board,-,-", moduleHeaders);
                // The header beginning with 71 must sit at serial sub-address 71.
                Assert.Equal(71, ((SerialBusLocation)assemblies.First(a => a.IdentificationInformation.HeaderString.StartsWith("71,")).LocationInformation).SubAddress);
            }
        }

        [Fact]
        public void UpdateAssemblyWritesTheHeaderOfTheModuleWithThatHardwareId()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                CompleteEventArgs update = Update(instrument, "61,B.02,M9430A,SIM0001R,7,,Receiver Digital Board,2026-01-01,-");
                // An empty result list is how a successful update shows.
                Assert.Empty(update.ResultInformation);
                Assert.Contains(GetInformation(instrument).HardwareAssemblies,
                    a => a.IdentificationInformation.HeaderString == "61,B.02,M9430A,SIM0001R,7,,Receiver Digital Board,2026-01-01,-");

                // No simulated module uses id 42, so the service reports exactly one error.
                CompleteEventArgs invalid = Update(instrument, "42,A.01,X,Y,0,,Nothing,-,-");
                PhysicsInformation error = Assert.Single(invalid.ResultInformation);
                Assert.EndsWith("Invalid hardware ID", error.OptionalText);
            }
        }
    }
}
