/*
 * Checks how the hardware control factory builds and tears down its modules. Construct is called
 * on a simulated instrument, on a configuration file with a group chosen after '#', and on a
 * module config whose group comes from a PCI address. Results are read back through the
 * HardwareManager and the registered algorithm builders. The factory is one shared instance, so
 * every Construct here is followed by Shutdown in a finally block before the next one. An
 * unsupported model number and a missing file must each throw with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class ConstructionTests
    {
        [Fact]
        public void ConstructOnE66SimBuildsTheSimulatedModulesAndRegistersEveryBuilder()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Assert.True(instrument.Factory.HardwareVerified);
                Assert.Equal("", instrument.Factory.ConstructionErrors);
                Assert.IsType<PimVirtualRx>(instrument.Hardware.GetReceiver());
                Assert.IsType<PimVirtualSource>(instrument.Hardware.GetSource());
                // In simulation the receiver and the virtual receiver are one object.
                Assert.Same(instrument.Hardware.GetReceiver(), instrument.Hardware.GetVirtualReceiver());

                // Every concrete exported builder type must be registered under the request name
                // of its RequestAttribute, as an instance of that exact type.
                IEnumerable<Type> builders = typeof(SAHardwareControlFactory).Assembly.GetExportedTypes()
                    .Where(t => t.IsSubclassOf(typeof(PhysicsAlgorithmBuilder)) && !t.IsAbstract);
                foreach (Type builder in builders)
                {
                    string name = builder.GetCustomAttribute<RequestAttribute>().Name;
                    Assert.IsType(builder, instrument.Factory.AlgorithmBuilders[name]);
                }
                Assert.Contains("VersionInformation", instrument.Factory.AlgorithmBuilders.Keys.Cast<string>());
            }
        }

        [Fact]
        public void AnUnsupportedModelIsRefused()
        {
            // ThrowsAny accepts any exception type, so only the message is pinned, naming the
            // refused model number.
            Exception e = Assert.ThrowsAny<Exception>(() =>
                SAHardwareControlFactory.Instance.Construct("", "E6630A", "receiver", new string[0], 0));
            Assert.Equal("ObtPhysics does not support the model number E6630A", e.Message);
        }

        /// <summary>
        /// Copies the shipped module config beside it with UsePse set from the argument. For
        /// example, true writes M9430AModule_True.config containing
        /// &lt;UsePse&gt;true&lt;/UsePse&gt;. The replacement takes hold only where the shipped
        /// text holds &lt;UsePse&gt;false&lt;/UsePse&gt; exactly, and false leaves the copy equal
        /// to the shipped file.
        /// </summary>
        internal static string ConfigFile(bool usePse)
        {
            string shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M9430AModule.config"));
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M9430AModule_" + usePse + ".config");
            File.WriteAllText(file, shipped.Replace("<UsePse>false</UsePse>", "<UsePse>" + usePse.ToString().ToLower() + "</UsePse>"));
            return file;
        }

        [Fact]
        public void ConstructOnE6640AReadsTheGroupOfTheConfigurationFile()
        {
            SAHardwareControlFactory factory = SAHardwareControlFactory.Instance;
            // The text after '#' selects a group of the configuration file, here TRX2, which
            // HardwareConfigurationGroup reports back.
            factory.Construct(ConfigFile(false) + "#TRX2", "E6640A", "receiver", new string[0], 0);
            try
            {
                HardwareManager hardware = factory.HardwareManager;
                Assert.Equal("TRX2", hardware.HardwareConfigurationGroup);
                Assert.IsType<PimB2Receiver>(hardware.GetReceiver());
                Assert.IsType<PimB2Source>(hardware.GetSource());
                Assert.IsType<PimM9300aReference>(hardware.GetHardware(HwDeploymentType.Reference));
                Assert.IsType<PimChassis>(hardware.GetHardware(HwDeploymentType.Chassis));
                // The receiver's address comes from the TRX2 group.
                Assert.Equal("PXI0::CHASSIS1::SLOT8::FUNC0::INSTR", ((PimObject)hardware.GetReceiver()).Address);
            }
            finally
            {
                factory.Shutdown();
            }

            // With UsePse true the receiver is the virtual one and no chassis is built.
            factory.Construct(ConfigFile(true) + "#TRX1", "E6640A", "receiver", new string[0], 0);
            try
            {
                Assert.IsType<PimVirtualRx>(factory.HardwareManager.GetReceiver());
                Assert.Null(factory.HardwareManager.GetHardware(HwDeploymentType.Chassis));
            }
            finally
            {
                factory.Shutdown();
            }

            // The error message names the file path without the group suffix.
            Exception e = Assert.ThrowsAny<Exception>(() => factory.Construct("/nonexistent/M9430AModule.config#TRX1", "E6640A", "receiver", new string[0], 0));
            Assert.StartsWith("Error reading Physics configuration file /nonexistent/M9430AModule.config", e.Message);
        }

        [Fact]
        public void ConstructOnM9420APicksTheGroupFromThePciDevice()
        {
            SAHardwareControlFactory factory = SAHardwareControlFactory.Instance;
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M9420AModule.config");
            // The path holds no group, so the group TRX3 and its receiver address are chosen from
            // PCI bus 1, device 12, passed along with the serial number.
            var address = new List<ConstructionSpecifier> { new ConstructionSpecifier { PciBus = 1, PciDevice = 12 } };
            factory.Construct(file, "M9420A", "receiver", new string[0], "MY1234", address, 0);
            try
            {
                Assert.Equal("TRX3", factory.HardwareManager.HardwareConfigurationGroup);
                Assert.Equal("PXI0::CHASSIS1::SLOT15::FUNC0::INSTR", ((PimObject)factory.HardwareManager.GetReceiver()).Address);
                Assert.True(factory.HardwareVerified);
            }
            finally
            {
                factory.Shutdown();
            }
        }

        [Fact]
        public void ShutdownShutsEveryModuleDownAndDebugLevelReachesThem()
        {
            // The instrument is not in a using block because the test disposes it midway. The
            // finally block disposes it again, so a second Dispose must be harmless.
            Instrument instrument = Instrument.Simulated();
            try
            {
                SimulatedModule receiver = (SimulatedModule)instrument.Hardware.GetReceiver();
                SimulatedModule source = (SimulatedModule)instrument.Hardware.GetSource();
                // DebugLevel is static and reaches modules already built: level 3 sets both
                // modules' trace level to Information. It is reset to 0 in the finally block so
                // other tests see the default.
                SAHardwareControlFactory.DebugLevel = 3;
                Assert.Equal(System.Diagnostics.SourceLevels.Information, receiver.TraceLevel);
                Assert.Equal(System.Diagnostics.SourceLevels.Information, source.TraceLevel);
                Assert.True(receiver.IsOpen && source.IsOpen);

                instrument.Dispose();

                // Disposing must close both modules and clear HardwareVerified.
                Assert.False(receiver.IsOpen || source.IsOpen);
                Assert.False(instrument.Factory.HardwareVerified);
            }
            finally
            {
                instrument.Dispose();
                SAHardwareControlFactory.DebugLevel = 0;
            }
        }
    }
}
