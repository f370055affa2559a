/*
 * Tests the alignment algorithms of a simulated instrument. They cover how the alignment builder
 * orders, names and reuses alignments, and what a run reports, writes to its history file and
 * raises as events. They also cover how a module fault and the temperature-corrections data change
 * the outcome, and when an alignment counts as required by time, temperature or force. Each test
 * opens its own simulated instrument in a using block. Most run alignments through Align, which
 * serves one by name, and then check the single result message.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.SAPhysics.Alignment;
using Agilent.SAPhysics.PhysicsStatus;
using Xunit;
using CompleteEventArgs = Agilent.SAPhysics.Alignment.CompleteEventArgs;
using Status = Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class AlignmentTests
    {
        /// <summary>
        /// Serves the named alignment as step index of a sequence of count steps, passing data
        /// through; the defaults make it the only step of its sequence.
        /// </summary>
        private static CompleteEventArgs Align(Instrument instrument, string name, int index = 0, int count = 1, object data = null)
        {
            return (CompleteEventArgs)instrument.Server.Serve(instrument.Server.GetAlignment(name),
                new AlignmentParameters { TotalCount = count, CurrentIndex = index, Data = data });
        }

        /// <summary>
        /// Assert.Single fails the test unless the result holds exactly one entry, so every
        /// alignment checked through this helper must report exactly one message.
        /// </summary>
        private static string Message(CompleteEventArgs result)
        {
            return Assert.Single(result.ResultInformation).OptionalText;
        }

        /// <summary>
        /// Builds a time and temperature stamp with one temperature per thermometer, in the order
        /// given.
        /// </summary>
        private static ITimeTemperatureStamp Stamp(DateTime time, params double[] temperatures)
        {
            return new TimeTemperatureStamp { Time = time, Temperature = temperatures };
        }

        [Fact]
        public void TheBuilderListsGroupsByPriorityAndNamesByIdAndKeepsEachAlignment()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                PhysicsAlignmentAlgorithmBuilder builder = (PhysicsAlignmentAlgorithmBuilder)instrument.Factory.AlgorithmBuilders["Alignment"];

                // Assert.Equal on sequences checks order too, so the groups and each group's names
                // must come in exactly this order; the Receiver names are not alphabetical.
                Assert.Equal(new[] { "Corrections", "Receiver", "Source" }, builder.GroupsList.Cast<string>());
                Assert.Equal(new[] { "ReceiverIfGain", "ReceiverAdcOffset", "ReceiverFactoryFlatness" }, ((ArrayList)builder.AlignmentsHT["Receiver"]).Cast<string>());
                Assert.Equal(new[] { "SourceLevel", "SourceIqOffset" }, ((ArrayList)builder.AlignmentsHT["Source"]).Cast<string>());

                IPhysicsAlgorithm alignment = builder.ConstructAlgorithm(instrument.Server, "SourceLevel");
                Assert.Equal("Source", ((IPhysicsAlignmentAlgorithm2)alignment).AlignmentGroup());
                Assert.Equal("SourceLevel", ((IPhysicsAlignmentAlgorithm2)alignment).AlignmentName());
                // Constructing by the same name a second time must return the same instance, and
                // an unknown name must give null rather than throwing.
                Assert.Same(alignment, builder.ConstructAlgorithm(instrument.Server, "SourceLevel"));
                Assert.Null(builder.ConstructAlgorithm(instrument.Server, "NoSuchAlignment"));
            }
        }

        [Fact]
        public void AnAlignmentSequencePassesWritesItsHistoryReportsAligningAndRaisesBeginAndEnd()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPimDiagAccess receiver = (IPimDiagAccess)instrument.Hardware.GetReceiver();
                string history = receiver.GetAlignmentFileHistoryName();
                // Inserts the configuration group before the last four characters, the extension,
                // so a name History.txt with group A becomes History_A.txt. Deleting it first lets
                // the checks below see only this run's text.
                history = history.Insert(history.Length - 4, "_" + instrument.Hardware.HardwareConfigurationGroup);
                File.Delete(history);
                IPhysicsAlgorithm alignment = instrument.Server.GetAlignment("ReceiverIfGain");
                PhysicsServer.ClientHandler client = new PhysicsServer.ClientHandler();
                // The client is registered for both begin and end, so one alignment delivers two
                // events to it, which the count of 2 below checks.
                PhysicsServer.Register(alignment, "AddBeginEventHandler", client, Guid.Empty);
                PhysicsServer.Register(alignment, "AddEndEventHandler", client, Guid.Empty);
                bool aligningAtBegin = false;
                string alignmentAtBegin = null;
                ((IAlignmentEventsAlgorithm)alignment).AddBeginEventHandler((s, e) =>
                {
                    // Runs when the alignment begins, so it captures the status reporter's state
                    // during the run rather than after it.
                    aligningAtBegin = StatusReporter.Instance.GetAligning();
                    alignmentAtBegin = StatusReporter.Instance.GetCurrentAlignment();
                }, Guid.Empty);

                // Step 0 of a two-step sequence: after it the reporter still shows aligning,
                // because the sequence has not ended.
                CompleteEventArgs first = Align(instrument, "ReceiverIfGain", 0, 2);

                Assert.Equal("ReceiverIfGain: Passed.", Message(first));
                Assert.True(aligningAtBegin);
                Assert.Equal("ReceiverIfGain", alignmentAtBegin);
                Assert.Equal(2, client.AllReceived.Count);
                Assert.True(StatusReporter.Instance.GetAligning());
                string text = File.ReadAllText(history);
                Assert.Contains("ReceiverIfGain Alignment: Started At", text);
                Assert.Contains("ReceiverIfGain: PASSED", text);

                // Step 1 of 2 ends the sequence: aligning turns off, while the current alignment
                // keeps the name of the last one run.
                Assert.Equal("SourceLevel: Passed.", Message(Align(instrument, "SourceLevel", 1, 2)));
                Assert.False(StatusReporter.Instance.GetAligning());
                Assert.Equal("SourceLevel", StatusReporter.Instance.GetCurrentAlignment());
            }
        }

        [Fact]
        public void TheAlignmentOfAFaultyModuleFails()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                ((SimulatedModule)instrument.Hardware.GetReceiver()).AlignmentFault = true;

                // The fault is set on the receiver module only, so the receiver's alignment fails
                // while the source's still passes.
                Assert.StartsWith("ReceiverAdcOffset: Failed.", Message(Align(instrument, "ReceiverAdcOffset")));
                Assert.Equal("SourceLevel: Passed.", Message(Align(instrument, "SourceLevel")));
            }
        }

        [Fact]
        public void TemperatureCorrectionsSwitchesTemperatureCompensation()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPimReceiver receiver = instrument.Hardware.GetReceiver();
                // Set beforehand so the test can see which data value clears it.
                receiver.NoiseFigure = true;

                // Data false turns DisableTemperatureCompensation on and leaves NoiseFigure as it
                // was; data true turns the flag off and clears NoiseFigure. The flag is static, so
                // its value outlives this instrument.
                Assert.Equal("TemperatureCorrections: Passed.", Message(Align(instrument, "TemperatureCorrections", data: false)));
                Assert.True(PimAlignmentAlgorithm.DisableTemperatureCompensation);
                Assert.True(receiver.NoiseFigure);

                Align(instrument, "TemperatureCorrections", data: true);
                Assert.False(PimAlignmentAlgorithm.DisableTemperatureCompensation);
                Assert.False(receiver.NoiseFigure);
            }
        }

        [Fact]
        public void AnAlignmentIsRequiredOnceItsTimeOrTemperatureValidityIsExceededOrItIsForced()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPhysicsAlignmentAlgorithm2 source = (IPhysicsAlignmentAlgorithm2)instrument.Server.GetAlignment("SourceLevel");
                IPhysicsAlignmentAlgorithm2 factoryOnly = (IPhysicsAlignmentAlgorithm2)instrument.Server.GetAlignment("ReceiverFactoryFlatness");
                IPimDiagAccess module = (IPimDiagAccess)instrument.Hardware.GetSource();
                // One shadow temperature per listed thermometer; the test needs at least two,
                // since it shifts the second one.
                double[] temperatures = module.GetListOfThermometers().Select(module.GetTemperatorSensorShadowValue).ToArray();
                double first = temperatures[0], second = temperatures[1];
                DateTime now = DateTime.Now;
                // Before any alignment SourceLevel is required even at the current time, while
                // ReceiverFactoryFlatness is not required even two years on.
                Assert.True(source.AlignmentRequired(Stamp(now, temperatures)));
                Assert.False(factoryOnly.AlignmentRequired(Stamp(now.AddYears(2), temperatures)));

                Align(instrument, "SourceLevel");
                // The stamp the PhysicsStatus algorithm reports after the alignment must not
                // require it again.
                Assert.False(source.AlignmentRequired(instrument.Serve<Status>("PhysicsStatus", new PhysicsStatusParameters()).TimeTemperature));
                // A rise of 2.9 degrees on the second thermometer stays within the validity and
                // 3.1 exceeds it, so the limit lies between them; 25 hours on exceeds the time
                // validity.
                Assert.False(source.AlignmentRequired(Stamp(now, first, second + 2.9)));
                Assert.True(source.AlignmentRequired(Stamp(now.AddHours(25), temperatures)));
                Assert.True(source.AlignmentRequired(Stamp(now, first, second + 3.1)));

                // Forcing makes the alignment required at an unchanged stamp until it runs again,
                // after which it is no longer required.
                source.ForceAutoAlignment();
                Assert.True(source.AlignmentRequired(Stamp(now, temperatures)));
                Align(instrument, "SourceLevel");
                Assert.False(source.AlignmentRequired(Stamp(now, temperatures)));
            }
        }
    }
}
