/*
 * Checks the multiport adapter reached through HardwareManager.Mpa on the simulated USB bus. The
 * adapter closes when the simulated E6618A is unplugged and reopens when it is plugged back, stays
 * closed for a device with other IDs, and shows up in the HWCapability, PhysicsStatus and
 * VersionInformation requests. Open state follows the bus after a delay, so tests poll with
 * WaitFor. SimulatedUsbBus is static, so each test plugs the adapter back in a finally block
 * before later tests run.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Mpa;
using Agilent.ObtPhysics.Simulation;
using Agilent.SAPhysics.HWCapability;
using Agilent.SAPhysics.PhysicsStatus;
using Agilent.SAPhysics.VersionInformation;
using Xunit;
using Capability = Agilent.SAPhysics.HWCapability.CompleteEventArgs;
using CompleteEventArgs = Agilent.SAPhysics.VersionInformation.CompleteEventArgs;
using Status = Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class MpaTests
    {
        /// <summary>
        /// Polls up to 20 times, 50 ms apart (about one second), then returns the condition once
        /// more. A false result means it never became true in that time.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 20 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void TheAdapterFollowsPlugAndUnplugOnTheUsbBus()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IMpa mpa = instrument.Hardware.Mpa;
                Assert.True(mpa.IsOpen);
                Assert.Equal(SimulatedUsbBus.E6618A.SerialNumber, ((PimObject)mpa).SerialNumber);
                // The proxy object is the same instance registered as the MpaProxy hardware.
                Assert.Same(mpa, instrument.Hardware.GetHardware(HwDeploymentType.MpaProxy));
                try
                {
                    SimulatedUsbBus.Unplug(SimulatedUsbBus.E6618A);
                    Assert.True(WaitFor(() => !mpa.IsOpen));

                    // A device with another product ID and serial number. After 300 ms the adapter
                    // is still closed, so it does not open for this device. A fixed sleep is used
                    // because the test waits for something not to happen.
                    SimulatedUsbDevice other = new SimulatedUsbDevice("VID_0957&PID_1234", "MY99999999");
                    SimulatedUsbBus.Plug(other);
                    Thread.Sleep(300);
                    Assert.False(mpa.IsOpen);
                    SimulatedUsbBus.Unplug(other);
                }
                finally
                {
                    SimulatedUsbBus.Plug(SimulatedUsbBus.E6618A);
                }
                Assert.True(WaitFor(() => mpa.IsOpen));
            }
        }

        [Fact]
        public void ShutdownTakesTheAdapterOffTheUsbDevicesConnected()
        {
            // The factory is constructed and shut down once first, so the tested instrument starts
            // from a factory that has already been shut down.
            Instrument.Simulated().Dispose();
            using (Instrument instrument = Instrument.Simulated())
            {
                Capability capability = instrument.Serve<Capability>("HWCapability", new HWCapabilityParameters());
                // Exactly one USB device entry has DeviceModel E6618A.
                Assert.Single(capability.USBDevicesInfo.Values.Cast<Hashtable>(), d => (string)d["DeviceModel"] == "E6618A");
                try
                {
                    SimulatedUsbBus.Unplug(SimulatedUsbBus.E6618A);
                    Assert.True(WaitFor(() => !instrument.Hardware.Mpa.IsOpen));
                    // Once unplugged, the adapter is gone from the USB device list and the status
                    // reports no USB device.
                    Assert.Empty(instrument.Serve<Capability>("HWCapability", new HWCapabilityParameters()).USBDevicesInfo);
                    Assert.False(instrument.Serve<Status>("PhysicsStatus", new PhysicsStatusParameters()).USBDeviceConnected);
                }
                finally
                {
                    SimulatedUsbBus.Plug(SimulatedUsbBus.E6618A);
                }
                Assert.True(WaitFor(() => instrument.Hardware.Mpa.IsOpen));
            }
        }

        [Fact]
        public void VersionInformationListsAndUpdatesTheAdapterHeaders()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                string serial = SimulatedUsbBus.E6618A.SerialNumber;
                string header = "98,A.02,E6618A," + serial + ",5,,Multiport Adapter,2026-12-10,-";
                HardwareAssembly update = new HardwareAssembly { IdentificationInformation = new AssemblyEepromHeader { HeaderString = header } };
                CompleteEventArgs written = instrument.Serve<CompleteEventArgs>("VersionInformation",
                    new VersionInformationParameters { Command = CommandEnum.UPDATE_ASSEMBLY, UpdatedAssembly = update });
                Assert.Empty(written.ResultInformation);
                try
                {
                    CompleteEventArgs info = instrument.Serve<CompleteEventArgs>("VersionInformation",
                        new VersionInformationParameters { Command = CommandEnum.GET_INFORMATION });
                    // Two USB assemblies are listed. The first keeps its own header string; the
                    // second, at Instance 1, carries the header just written.
                    HardwareAssembly[] usb = info.HardwareAssemblies.Where(a => a.LocationInformation is UsbLocation).ToArray();
                    Assert.Equal(2, usb.Length);
                    Assert.Equal("99,,E6618A," + serial + ",,,MPA Module,-,-", usb[0].IdentificationInformation.HeaderString);
                    Assert.Equal(header, usb[1].IdentificationInformation.HeaderString);
                    Assert.Equal(1, ((UsbLocation)usb[1].LocationInformation).Instance);
                }
                finally
                {
                    // The adapter keeps its header: the one it came with goes back.
                    update.IdentificationInformation.HeaderString = "98,A.01,E6618A," + serial + ",0,,Multiport Adapter,-,-";
                    // Restores the adapter's header even when an assertion fails.
                    instrument.Serve<CompleteEventArgs>("VersionInformation", new VersionInformationParameters { Command = CommandEnum.UPDATE_ASSEMBLY, UpdatedAssembly = update });
                }
            }
        }

        [Fact]
        public void MpaCallsReachTheAdapterAndFallBackToTheProxyDefaults()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IMpa mpa = instrument.Hardware.Mpa;
                // While plugged in, the call reaches the adapter, and the port and
                // temperature-compensation settings read back as set.
                Assert.Equal(-161.0, mpa.GetDanl(2e9, -30.0), 6);
                mpa.LoopbackPort = 3;
                Assert.Equal(3, mpa.LoopbackPort);
                mpa.RxTempCompOn = false;
                Assert.False(mpa.RxTempCompOn);
                try
                {
                    SimulatedUsbBus.Unplug(SimulatedUsbBus.E6618A);
                    Assert.True(WaitFor(() => !mpa.IsOpen));
                    // After unplugging, the settings made before are not kept and the proxy
                    // answers its defaults: -200, -1 and true.
                    Assert.Equal(-200.0, mpa.GetDanl(2e9, -30.0));
                    Assert.Equal(-1, mpa.LoopbackPort);
                    Assert.True(mpa.RxTempCompOn);
                }
                finally
                {
                    SimulatedUsbBus.Plug(SimulatedUsbBus.E6618A);
                }
                Assert.True(WaitFor(() => mpa.IsOpen));
            }
        }
    }
}
