/*
 * Serves the source-side requests on a simulated instrument: CRFS list playback, ARB memory
 * configuration, compatible-source identification, service commands and the CRFS self test. Step
 * and List build playback lists, and HoldingList gives a list whose steps run freely until the
 * second one holds. AssertReceiverMeasures checks the source state and the level the simulated
 * receiver sees through the loopback. ArbMemory and Command wrap the ARB and service requests, and
 * Command also requires each command to report no error. The playback tests check what the source
 * is left playing, preview settle times, software triggering under the CRFSource lock, refused
 * lists and abort. The other tests check the arithmetic of ARB memory, calibration values and
 * flash storage, and the MPA temperature-compensation switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using ResourcesToAcquireEnum = Agilent.SAPhysics.ResourceLock.ResourcesToAcquireEnum;
using Xunit;
using Arb = Agilent.SAPhysics.CRFSArbMemoryConfigure;
using Compatible = Agilent.SAPhysics.CompatibleSources;
using SelfTest = Agilent.SAPhysics.CRFSSelfTest;
using Service = Agilent.SAPhysics.CRFSServiceCommand;

namespace SAHardwareControl.Tests
{
    public class SourceRequestsTests
    {
        /// <summary>
        /// RF output is always on, and playback defaults to single shot unless a mode is given.
        /// </summary>
        private static TimeStepData Step(double frequency, double amplitude, CRFSTriggerSource trigger, CRFSPlaybackMode mode = CRFSPlaybackMode.SingleShot)
        {
            return new TimeStepData { Frequency = frequency, Amplitude = amplitude, RFOutputOn = true, TriggerSource = trigger, PlaybackMode = mode };
        }

        private static CRFSPlayParameters List(params TimeStepData[] steps)
        {
            return new CRFSPlayParameters { OperatingMode = CRFSOperatingMode.List, TimeStepData = steps.ToList() };
        }

        /// <summary>A free-running list: the second step holds, the third waits for its trigger.</summary>
        private static CRFSPlayParameters HoldingList()
        {
            return List(Step(1e9, -10, CRFSTriggerSource.Free), Step(2e9, -20, CRFSTriggerSource.FreeRun, CRFSPlaybackMode.Continuous),
                Step(3e9, -30, CRFSTriggerSource.External));
        }

        /// <summary>
        /// The receiver must read the requested level less the loopback loss, measured in 1 MHz at
        /// the step frequency and compared to two decimals.
        /// </summary>
        private static void AssertReceiverMeasures(Instrument instrument, double frequency, double level)
        {
            PimVirtualSource source = (PimVirtualSource)instrument.Hardware.GetSource();
            Assert.True(source.RfOn);
            Assert.Equal(frequency, source.Frequency);
            Assert.Equal(level - SimulatedInstrument.LoopbackLossDb, SimulatedInstrument.MeasuredPower(frequency, 1e6), 2);
        }

        [Fact]
        public void CRFSPlayPlaysTheFreeRunningStepsUpToTheOneThatHolds()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Playback runs step 1, then stops at step 2, which plays continuously. Step 3
                // waits for an external trigger, so the source is left at 2 GHz and -20 dBm.
                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("CRFSPlay", HoldingList());

                Assert.Empty(result.ResultInformation);
                // The output attenuation reported for this list is -3.
                Assert.Equal(-3, result.ActualOutputAtten);
                AssertReceiverMeasures(instrument, 2e9, -20);
            }
        }

        [Fact]
        public void CRFSPlayInNormalModePlaysTheFirstStepOnly()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                CRFSPlayParameters normal = HoldingList();
                // The same list in Normal mode plays only its first step, at 1 GHz and -10 dBm.
                normal.OperatingMode = CRFSOperatingMode.Normal;
                Assert.Empty(instrument.Serve<CompleteEventArgs>("CRFSPlay", normal).ResultInformation);
                AssertReceiverMeasures(instrument, 1e9, -10);
            }
        }

        [Fact]
        public void CRFSPlayPreviewReturnsTheSettleTimeOfEachStep()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // The steps change level at the same frequency, then change frequency.
                CRFSPlayParameters list = List(Step(1e9, -10, CRFSTriggerSource.Free), Step(1e9, -20, CRFSTriggerSource.Free), Step(2e9, -20, CRFSTriggerSource.Free));
                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("CRFSPlay", list);

                // Worked example: the first step has no settle time, the second only changes
                // level, and the third changes frequency, so each gets the matching settle time.
                Assert.Equal(new[] { 0f, PimVirtualSource.LevelSettleTime, PimVirtualSource.FrequencySettleTime }, preview.SourceSettleTime);
                // A preview leaves the source untouched, so no tone reaches the input.
                Assert.Null(SimulatedInstrument.InputTonePower);
            }
        }

        [Fact]
        public void CRFSPlaySwTriggerTriggersOnlyWithTheHandleThatHoldsTheCRFSourceLock()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // The CRFSource lock is taken under a new owner, and the returned handle must be
                // passed to use the source.
                Guid handle = Acquisition.Lock(instrument, Guid.NewGuid(), ResourcesToAcquireEnum.CRFSource);
                try
                {
                    CRFSPlayParameters list = HoldingList();
                    // Without the handle, playback is refused with one ResourceLocked report.
                    Assert.Single(instrument.Serve<CompleteEventArgs>("CRFSPlay", list).ResultInformation, i => i.ReportType == ReportEnumType.ResourceLocked);

                    list.ResourceHandle = handle;
                    Assert.Empty(instrument.Serve<CompleteEventArgs>("CRFSPlay", list).ResultInformation);
                    ICRFSPlayAlgorithm algorithm = (ICRFSPlayAlgorithm)instrument.Server.GetAlgorithm("CRFSPlay");

                    // A trigger from a handle that does not hold the lock is ignored, so the
                    // source stays on step 2.
                    algorithm.SwTrigger(Guid.NewGuid());
                    AssertReceiverMeasures(instrument, 2e9, -20);

                    // The lock holder's trigger advances playback to the externally triggered step
                    // 3.
                    algorithm.SwTrigger(handle);
                    AssertReceiverMeasures(instrument, 3e9, -30);
                }
                finally
                {
                    // The lock is released in finally, so a failing assertion does not leave it
                    // held.
                    Acquisition.Release(instrument, handle);
                }
            }
        }

        [Fact]
        public void CRFSPlayRefusesAnEmptyOrInvalidList()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // An empty list is refused with one message.
                PhysicsInformation empty = Assert.Single(instrument.Serve<CompleteEventArgs>("CRFSPlay", List()).ResultInformation);
                Assert.EndsWith("TimeStepData parameter is either null or empty", empty.OptionalText);

                CRFSPlayParameters asPrevious = List(Step(1e9, -10, CRFSTriggerSource.Free));
                // The first step cannot reuse a previous waveform, because none exists yet.
                asPrevious.TimeStepData[0].WaveformType = CRFSWaveformType.AsPrevious;
                PhysicsInformation invalid = Assert.Single(instrument.Serve<CompleteEventArgs>("CRFSPlay", asPrevious).ResultInformation);
                Assert.EndsWith("\"AsPrevious\" cannot be the waveform type of the first step", invalid.OptionalText);

                // A free step right after a continuous one could never be reached, so the list is
                // refused.
                CRFSPlayParameters freeAfterContinuous = List(Step(1e9, -10, CRFSTriggerSource.Free, CRFSPlaybackMode.Continuous), Step(2e9, -20, CRFSTriggerSource.Free));
                PhysicsInformation unreachable = Assert.Single(instrument.Serve<CompleteEventArgs>("CRFSPlay", freeAfterContinuous).ResultInformation);
                Assert.EndsWith("cannot be \"Free\" if playback mode of previous step is \"Continuous\"", unreachable.OptionalText);
                // None of the refused lists drove the source.
                Assert.Null(SimulatedInstrument.InputTonePower);
            }
        }

        [Fact]
        public void CRFSPlayAbortStopsTheSource()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                CRFSPlayParameters list = HoldingList();
                instrument.Serve<CompleteEventArgs>("CRFSPlay", list);
                Assert.NotNull(SimulatedInstrument.InputTonePower);
                List<IPhysicsParameters> aborted = new List<IPhysicsParameters>();
                // The handler records the parameters of every aborted request, so the test can
                // check the abort reported this request.
                instrument.Server.RequestAborted += (sender, args) => aborted.Add(args.Parameters);

                instrument.Server.Abort("CRFSPlay", list);

                Assert.Null(SimulatedInstrument.InputTonePower);
                // The abort is raised once, with the same parameters object that was played.
                Assert.Same(list, Assert.Single(aborted));
            }
        }

        /// <summary>
        /// Load sends samples × 4 zero bytes as waveform data; other operations send none.
        /// </summary>
        private static Arb.CompleteEventArgs ArbMemory(Instrument instrument, Arb.Operation operation, string id, ulong samples = 0)
        {
            return instrument.Serve<Arb.CompleteEventArgs>("CRFSArbMemoryConfigure", new Arb.CRFSArbMemoryConfigureParameters
            {
                Operation = operation, ID = id, NumberOfSamples = samples, WaveformData = operation == Arb.Operation.Load ? new byte[samples * 4] : null
            });
        }

        [Fact]
        public void CRFSArbMemoryConfigureInitiatesLoadsAndDeletesWaveforms()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Arb.CompleteEventArgs initiated = ArbMemory(instrument, Arb.Operation.Initiate, "wfm1", 1000);
                Assert.False(initiated.Error);
                // Worked example: 1000 samples occupy 4000 bytes, four per sample, taken from the
                // free memory as soon as the waveform is initiated.
                Assert.Equal(PimVirtualSource.ArbMemorySize - 4000, initiated.FreeBytesInArbMemory);
                Assert.Equal(new[] { "wfm1" }, initiated.CurrentMemoryContent);

                Arb.CompleteEventArgs loaded = ArbMemory(instrument, Arb.Operation.Load, "wfm1", 1000);
                Assert.Empty(loaded.ResultInformation);
                // Loading writes the full 4000 bytes reserved by the initiate.
                Assert.Equal(4000UL, loaded.BytesWrittenToArbMemory);

                ArbMemory(instrument, Arb.Operation.Initiate, "wfm2", 600);
                ArbMemory(instrument, Arb.Operation.Initiate, "wfm3", 700);
                Arb.CompleteEventArgs deleted = ArbMemory(instrument, Arb.Operation.Delete, "wfm1");
                Assert.Equal(new[] { "wfm1" }, deleted.DeletedIDs);
                // After wfm1 is deleted, wfm2 and wfm3 remain: (600 + 700) × 4 = 5200 bytes in
                // use.
                Assert.Equal(PimVirtualSource.ArbMemorySize - 5200, deleted.FreeBytesInArbMemory);

                Arb.CompleteEventArgs all = ArbMemory(instrument, Arb.Operation.DeleteAll, "");
                // The IDs are sorted before comparing because their order is not checked.
                Assert.Equal(new[] { "wfm2", "wfm3" }, all.DeletedIDs.OrderBy(id => id));
                Assert.Empty(all.CurrentMemoryContent);
                Assert.Equal(PimVirtualSource.ArbMemorySize, all.FreeBytesInArbMemory);
            }
        }

        [Fact]
        public void CRFSArbMemoryConfigureRefusesShortWaveformsUnknownIdsAndWaveformsThatDoNotFit()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // 499 samples is one below the 500-sample minimum.
                Arb.CompleteEventArgs shortWaveform = ArbMemory(instrument, Arb.Operation.Initiate, "short", 499);
                Assert.True(shortWaveform.Error);
                Assert.EndsWith("NumberOfSamples parameter must be greater than minimum supported ARB file length (500 samples)",
                    Assert.Single(shortWaveform.ResultInformation).OptionalText);

                // Loading needs an ID that was initiated first.
                Arb.CompleteEventArgs unknown = ArbMemory(instrument, Arb.Operation.Load, "unknown", 1000);
                Assert.True(unknown.Error);
                Assert.EndsWith("ID parameter is not associated with an existing ARB waveform or ARB sequence", Assert.Single(unknown.ResultInformation).OptionalText);

                ArbMemory(instrument, Arb.Operation.Initiate, "half", PimVirtualSource.ArbMemorySize / 8);
                // If ArbMemorySize is a multiple of eight, "half" takes exactly half the bytes,
                // and this request needs four bytes more than remain.
                Arb.CompleteEventArgs tooLarge = ArbMemory(instrument, Arb.Operation.Initiate, "more", PimVirtualSource.ArbMemorySize / 8 + 1);
                Assert.True(tooLarge.Error);
                Assert.EndsWith("Not enough ARB memory available to store the ARB waveform", Assert.Single(tooLarge.ResultInformation).OptionalText);
                // The refused waveform is not kept, so only "half" remains in memory.
                Assert.Equal(new[] { "half" }, tooLarge.CurrentMemoryContent);
            }
        }

        [Fact]
        public void CompatibleSourcesIdentifiesTheSourceAndRefusesUnknownRequestTypes()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Both request types must find the one simulated source.
                foreach (Compatible.CompatibleSourcesRequestType type in new[] { Compatible.CompatibleSourcesRequestType.IdentifyAll, Compatible.CompatibleSourcesRequestType.IdentifyNonManeaterSources })
                {
                    Compatible.CompleteEventArgs identified = instrument.Serve<Compatible.CompleteEventArgs>("CompatibleSources", new Compatible.CompatibleSourcesParameters { RequestType = type });
                    Compatible.CompatibleSource source = Assert.Single(identified.CompatibleSources);
                    Assert.Equal("M9381", source.Model);
                    Assert.Equal("CRFSource", source.Name);
                }

                Compatible.CompleteEventArgs unknown = instrument.Serve<Compatible.CompleteEventArgs>("CompatibleSources",
                    new Compatible.CompatibleSourcesParameters { RequestType = (Compatible.CompatibleSourcesRequestType)7 });
                Assert.EndsWith("RequestType not handled: 7", Assert.Single(unknown.ResultInformation).OptionalText);
            }
        }

        /// <summary>
        /// The single parameter is sent as a one-element array. Every command served through here
        /// must report no error.
        /// </summary>
        private static Service.CompleteEventArgs Command(Instrument instrument, Service.CRFSourceServiceCommand command, double parameter = 0)
        {
            Service.CompleteEventArgs result = instrument.Serve<Service.CompleteEventArgs>("CRFSServiceCommand",
                new Service.CRFSServiceCommandParameters { ServiceCommand = command, Parameters = new[] { parameter } });
            Assert.Empty(result.ResultInformation);
            return result;
        }

        [Fact]
        public void CRFSServiceCommandSetsAndReadsTheSourceCalibration()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPimDiagAccess source = (IPimDiagAccess)instrument.Hardware.GetSource();
                Command(instrument, Service.CRFSourceServiceCommand.SourceMagnitude, 1.5);
                // A SourceMagnitude command writes its parameter into the source calibration.
                Assert.Equal(1.5, source.GetValueInCalibration("SourceMagnitude"));

                source.SetValueInCalibration("Wavelength", 1310);
                // A Wavelength command reads the calibration value back through IQValue.
                Assert.Equal(1310, Command(instrument, Service.CRFSourceServiceCommand.Wavelength).IQValue);

                Hashtable map = Command(instrument, Service.CRFSourceServiceCommand.GetCalFileMap).CalFileMap;
                Assert.Equal(new[] { 7000, 7001, 7002 }, map.Keys.Cast<int>().OrderBy(k => k));
                Assert.Equal("Source_YIG", map[7001]);
                // The table size is asked for by passing the file key 7001 as the parameter.
                Assert.Equal(7, Command(instrument, Service.CRFSourceServiceCommand.GetCalTableSize, 7001).CalTableSize);
            }
        }

        [Fact]
        public void CRFSServiceCommandWritesLoadsAndClearsTheCalibrationInFlash()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPimDiagAccess source = (IPimDiagAccess)instrument.Hardware.GetSource();
                Command(instrument, Service.CRFSourceServiceCommand.YTFPhase, 1.5);
                // The flash now holds 1.5 for YTFPhase.
                Command(instrument, Service.CRFSourceServiceCommand.WriteDataToFlash);

                Command(instrument, Service.CRFSourceServiceCommand.YTFPhase, 2.5);
                Command(instrument, Service.CRFSourceServiceCommand.LoadDataFromFlash);
                // Loading from flash replaces the 2.5 set in memory with the stored 1.5.
                Assert.Equal(1.5, source.GetValueInCalibration("YTFPhase"));

                Command(instrument, Service.CRFSourceServiceCommand.YTFPhase, 2.5);
                Command(instrument, Service.CRFSourceServiceCommand.ClearOverrides);
                // Clearing overrides also returns to the value stored in flash.
                Assert.Equal(1.5, source.GetValueInCalibration("YTFPhase"));

                Command(instrument, Service.CRFSourceServiceCommand.Timebase, 2.5);
                Command(instrument, Service.CRFSourceServiceCommand.LoadCalData);
                // Loading calibration data resets Timebase to 0.0 rather than to the 2.5 just set.
                Assert.Equal(0.0, source.GetValueInCalibration("Timebase"));
            }
        }

        [Fact]
        public void CRFSServiceCommandTurnOnTempCompSwitchesTheMpaTemperatureCompensation()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Parameter 0 turns both the transmit and receive compensation of the MPA off, and
                // 1 turns both on.
                Command(instrument, Service.CRFSourceServiceCommand.TurnOnTempComp, 0);
                Assert.False(instrument.Hardware.Mpa.TxTempCompOn);
                Assert.False(instrument.Hardware.Mpa.RxTempCompOn);

                Command(instrument, Service.CRFSourceServiceCommand.TurnOnTempComp, 1);
                Assert.True(instrument.Hardware.Mpa.TxTempCompOn);
                Assert.True(instrument.Hardware.Mpa.RxTempCompOn);
            }
        }

        [Fact]
        public void CRFSSelfTestReturnsItsResultAndTracesThatItIsUnsupported()
        {
            // The recorder captures trace output at Error level so the trace message can be
            // checked.
            using (Instrument instrument = Instrument.Simulated())
            using (TraceRecorder trace = new TraceRecorder(SourceLevels.Error))
            {
                SelfTest.CompleteEventArgs result = instrument.Serve<SelfTest.CompleteEventArgs>("CRFSSelfTest", new SelfTest.CRFSSelfTestParameters());
                // The request reports no failure even though it traces that it is unsupported.
                Assert.False(result.IsTestFail);
                Assert.Empty(result.ResultInformation);
                Assert.Contains("Error: Agilent.SAPhysics.CRFSSelfTest.CRFSSelfTestAlgorithm.Execute - unsupported", trace.Text);
            }
        }
    }
}
