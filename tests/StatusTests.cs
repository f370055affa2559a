/*
 * Checks the status, capability, hardware-statistics and settling services of the physics server,
 * mostly on a simulated instrument. Several tests touch process-wide singletons (StatusReporter,
 * SAHardwareControlFactory, HadsHardwareSettling and the simulated USB bus), so each one restores
 * what it changed in a finally block to keep later tests unaffected. The status tests register
 * client handlers on the PhysicsStatus algorithm, change reporter flags, and check which pushed
 * event each handler last received. One capability test builds its own factory and server instead
 * of using the simulated instrument, and shuts the factory down afterwards.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.Physics.Timing;
using Agilent.SAPhysics.HWCapability;
using Agilent.SAPhysics.PhysicsHardwareStatistics;
using Agilent.SAPhysics.PhysicsStatus;
using Xunit;
using Status = Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs;
using Capability = Agilent.SAPhysics.HWCapability.CompleteEventArgs;
using Statistics = Agilent.SAPhysics.PhysicsHardwareStatistics.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class StatusTests
    {
        [Fact]
        public void PhysicsStatusReportsTheThermometersConstructionAndFlags()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Status status = instrument.Serve<Status>("PhysicsStatus", new PhysicsStatusParameters());

                IPimDiagAccess receiver = (IPimDiagAccess)instrument.Hardware.GetReceiver();
                IPimDiagAccess source = (IPimDiagAccess)instrument.Hardware.GetSource();
                // The expected list is the receiver's thermometers followed by the source's, and
                // the four temperatures must line up with that order.
                string[] thermometers = receiver.GetListOfThermometers().Concat(source.GetListOfThermometers()).ToArray();
                Assert.Equal(thermometers, status.TimeTemperature.Thermometers);
                Assert.Equal(new[] { 40.0, 45.0, 40.0, 45.0 }, status.TimeTemperature.Temperature);
                // The reading time must fall within the five seconds before the assertion.
                Assert.InRange((DateTime.Now - status.TimeTemperature.Time).TotalSeconds, 0, 5);
                Assert.Empty(status.ConstructionErrors);
                Assert.Equal(SAHardwareControlFactory.ConstructionTime, status.ConstructionTime);
                Assert.False(status.Aligning);
                Assert.True(status.USBDeviceConnected);
                Assert.True(status.SNSConnected);
                Assert.Empty(status.ResultInformation);
            }
        }

        [Fact]
        public void StatusChangesAndServedRequestsReachTheRegisteredClients()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // A client polls once, then keeps its handlers registered for the pushes.
                IPhysicsAlgorithm algorithm = instrument.Server.GetAlgorithm("PhysicsStatus");
                instrument.Server.Serve(algorithm, new PhysicsStatusParameters());
                Guid guid = Guid.NewGuid();
                string[] pushes = { "Complete", "Measurement", "Connection", "PhysicsDebug" };
                // One client per push kind, so that clients[i] only ever receives the event
                // registered under pushes[i].
                PhysicsServer.ClientHandler[] clients = pushes.Select(p => new PhysicsServer.ClientHandler()).ToArray();
                // Registration goes through method names built from the push kind, such as
                // AddCompleteEventHandler. The returned delegates are kept because Unregister
                // needs them.
                Delegate[] handlers = pushes.Select((p, i) => PhysicsServer.Register(algorithm, "Add" + p + "EventHandler", clients[i], guid)).ToArray();
                StatusReporter reporter = StatusReporter.Instance;
                // Hot-plug events of earlier tests may have left hardware discovery set.
                reporter.ClearDiscoveringHardware();
                try
                {
                    // Setting aligning pushes both a full status to the Complete client and a
                    // measurement event.
                    reporter.SetAligning();
                    Assert.True(((Status)clients[0].Received).Aligning);
                    Assert.True(((MeasurementEventArgs)clients[1].Received).Aligning);

                    reporter.SetWaitingForTrigger(true);
                    Assert.True(((MeasurementEventArgs)clients[1].Received).WaitingForTrigger);

                    // Discovering hardware pushes a connection event and a fresh status, and that
                    // status still carries the waiting-for-trigger flag set earlier, so the flags
                    // accumulate.
                    reporter.SetDiscoveringHardware();
                    Assert.True(((ConnectionEventArgs)clients[2].Received).DiscoveringHardware);
                    Assert.True(((Status)clients[0].Received).WaitingForTrigger);

                    HWCapabilityParameters parameters = new HWCapabilityParameters();
                    instrument.Serve<Capability>("HWCapability", parameters);
                    // Serving any request, here HWCapability, pushes debug info naming the request
                    // and carrying a copy of its parameters rather than the caller's object.
                    DebugInfoEventArgs debug = (DebugInfoEventArgs)clients[3].Received;
                    Assert.Equal("HWCapability", debug.CurrentRequestName);
                    Assert.IsType<HWCapabilityParameters>(debug.CurrentParameters);
                    Assert.NotSame(parameters, debug.CurrentParameters);
                }
                finally
                {
                    // The flags are reset before unregistering, so the Complete client still
                    // receives the status pushed by ClearAligning.
                    reporter.ClearAligning();
                    reporter.SetWaitingForTrigger(false);
                    reporter.ClearDiscoveringHardware();
                    for (int i = 0; i < pushes.Length; i++)
                    {
                        PhysicsServer.Unregister(algorithm, "Remove" + pushes[i] + "EventHandler", handlers[i], guid);
                    }
                }
                Assert.False(((Status)clients[0].Received).Aligning);
            }
        }

        [Fact]
        public void AStatusChangeReachesAClientRegisteredBeforeAnyRequest()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPhysicsAlgorithm algorithm = instrument.Server.GetAlgorithm("PhysicsStatus");
                PhysicsServer.ClientHandler client = new PhysicsServer.ClientHandler();
                Guid guid = Guid.NewGuid();
                // Registration happens with no request served first, and the push must still
                // arrive.
                Delegate handler = PhysicsServer.Register(algorithm, "AddCompleteEventHandler", client, guid);
                try
                {
                    StatusReporter.Instance.SetAligning();
                    Assert.True(((Status)client.Received).Aligning);
                }
                finally
                {
                    StatusReporter.Instance.ClearAligning();
                    PhysicsServer.Unregister(algorithm, "RemoveCompleteEventHandler", handler, guid);
                }
            }
        }

        private static Statistics Statistics(Instrument instrument, HardwareStatsAction mode, ResetHardwareStats defaults = null)
        {
            // Defaults is only given for SetToDefault. Store and Read pass null.
            return instrument.Serve<Statistics>("PhysicsHardwareStatistics", new PhysicsHardwareStatisticsParameters { Mode = mode, Defaults = defaults });
        }

        [Fact]
        public void HardwareStatisticsAreReadStoredAndSetToDefaultOnEveryModule()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Sets 100 power-on hours and 5 power cycles on every module, then stores them,
                // before reading them back.
                Assert.Empty(Statistics(instrument, HardwareStatsAction.SetToDefault, new ResetHardwareStats { PowerOnHours = 100, PowerCycles = 5 }).ResultInformation);
                Statistics(instrument, HardwareStatsAction.Store);

                HardwareStatistic[] read = Statistics(instrument, HardwareStatsAction.Read).OutputData.Cast<HardwareStatistic>().ToArray();
                string[] modules = { ((PimObject)instrument.Hardware.GetReceiver()).Name, ((PimObject)instrument.Hardware.GetSource()).Name };
                // Distinct keeps first-seen order, so the read must list the receiver's statistics
                // before the source's.
                Assert.Equal(modules, read.Select(s => s.Module).Distinct());
                Assert.All(read.Where(s => s.Name == "PowerCycles"), s => Assert.Equal(5.0, s.Value));
                // The upper bound allows for power-on time that accrues between the reset and the
                // read.
                Assert.All(read.Where(s => s.Name == "PowerOnHours"), s => Assert.InRange(s.Value, 100.0, 100.01));
                Assert.Equal(4, read.Length);
                // The (object) cast gives the array a common element type; foreach then casts each
                // module to SimulatedModule to reach what was stored.
                foreach (SimulatedModule module in new[] { instrument.Hardware.GetReceiver(), (object)instrument.Hardware.GetSource() })
                {
                    Assert.Equal(5.0, module.StoredHardwareStatistics["PowerCycles"]);
                }
            }
        }

        [Fact]
        public void HWCapabilityOnE66SimHoldsWhatTheModulesAndTheAdapterReport()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Capability capability = instrument.Serve<Capability>("HWCapability", new HWCapabilityParameters());

                Assert.Empty(capability.ResultInformation);
                Assert.Equal(PimVirtualRx.MaxFrequency, capability.Query["MaxFreq"]);
                Assert.Equal(PimVirtualSource.MaxLevel, ((Hashtable)capability.Query["InternalSourceCapability"])["MaxLevel"]);
                Assert.Equal(true, capability.Query["InternalSourcePresent"]);
                // RFCPB appears in the trigger sources only while the E6618A is plugged in; its
                // level maximum is 24.
                Assert.Equal(new[] { TriggerSource.Immediate, TriggerSource.HWTriggerIn, TriggerSource.RFCPB }, capability.TriggerSourceList);
                Assert.Equal(24, ((Hashtable)capability.TriggerProperties[TriggerSource.RFCPB])["LevelMax"]);
                Assert.Contains(capability.USBDevicesInfo.Values.Cast<Hashtable>(), d => (string)d["DeviceModel"] == "E6618A");

                try
                {
                    // Unplugging waits until the MPA has closed, so the next capability request
                    // sees it as gone and drops RFCPB.
                    SimulatedUsbBus.Unplug(SimulatedUsbBus.E6618A);
                    Assert.True(MpaTests.WaitFor(() => !instrument.Hardware.Mpa.IsOpen));
                    Capability unplugged = instrument.Serve<Capability>("HWCapability", new HWCapabilityParameters());
                    Assert.Equal(new[] { TriggerSource.Immediate, TriggerSource.HWTriggerIn }, unplugged.TriggerSourceList);
                }
                finally
                {
                    SimulatedUsbBus.Plug(SimulatedUsbBus.E6618A);
                }
                // The device is re-plugged in the finally block, and the test then waits for the
                // MPA to reopen so later tests find it open.
                Assert.True(MpaTests.WaitFor(() => instrument.Hardware.Mpa.IsOpen));
            }
        }

        [Fact]
        public void HWCapabilityOnE6640AIsFilledFromTheCapabilityContainer()
        {
            SAHardwareControlFactory factory = SAHardwareControlFactory.Instance;
            // Builds the factory directly for an E6640A receiver with option B40, bypassing the
            // simulated instrument, and shuts it down in the finally block.
            factory.Construct(ConstructionTests.ConfigFile(false) + "#TRX1", "E6640A", "receiver", new string[] { "B40" }, 0);
            try
            {
                PhysicsServer server = new PhysicsServer();
                // The same request is served twice, and the second response must match the first.
                for (int i = 0; i < 2; i++)
                {
                    Capability capability = (Capability)server.Serve("HWCapability", new HWCapabilityParameters());

                    Assert.Empty(capability.ResultInformation);
                    Assert.Equal(PimVirtualRx.MaxSampleRate, capability.MaxSampleRate);
                    Assert.Equal(PimVirtualRx.MaxFrequency, capability.Query["MaxFreq"]);
                    Assert.Equal(new[] { "B40" }, capability.Query["Options"]);
                    // The capability reports the receiver's maximum capture samples as a long.
                    Assert.Equal((long)SAHardwareControlFactory.Instance.HardwareManager.GetReceiver().MaxCaptureSamples(), capability.Query["MaxCaptureSamples"]);
                    Assert.Contains("NarrowBandIF", ((Hashtable)capability.Query["DifCapability"]).Keys.Cast<string>());
                    Assert.Equal(PimVirtualSource.MinFrequency, ((Hashtable)capability.Query["InternalSourceCapability"])["MinFreq"]);
                    Assert.Equal(new[] { TriggerSource.Immediate, TriggerSource.HWTriggerIn, TriggerSource.RFCPB }, capability.TriggerSourceList);
                }
            }
            finally
            {
                factory.Shutdown();
            }
        }

        [Fact]
        public void SettlingWaitsForTheQueuedRbwAndVbwTimesCappedAtOneMinute()
        {
            HadsHardwareSettling settling = HadsHardwareSettling.Instance;
            try
            {
                // The settling singleton is changed here and reset to zero in the finally block so
                // later tests start with no settling time.
                settling.RBWSettlingTimeSec = 0.02;
                settling.VBWSettlingTimeSec = 0.03;
                settling.QueueSettlingTimemSec(200);
                // The 200 ms queued settling dominates both readings, and the ranges leave room
                // for time already elapsed.
                Assert.InRange(settling.CurrentSettlingTimeSec(true), 0.15, 0.25);
                Assert.InRange(settling.CurrentSettlingTimeSec(false, false), 0.1, 0.2);

                Stopwatch watch = Stopwatch.StartNew();
                settling.WaitForSettling(true);
                // WaitForSettling must block for roughly the queued 200 ms, but for no more than
                // half a second.
                Assert.InRange(watch.Elapsed.TotalSeconds, 0.15, 0.5);

                settling.VBWSettlingTimeSec = 100;
                // A VBW settling time of 100 s is capped, so the current settling time reads one
                // minute.
                Assert.Equal(60.0, settling.CurrentSettlingTimeSec(true), 3);
            }
            finally
            {
                settling.RBWSettlingTimeSec = 0;
                settling.VBWSettlingTimeSec = 0;
            }
        }
    }
}
