using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.PowerServo;
using Xunit;
using CompleteEventArgs = Agilent.SAPhysics.PowerServo.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class PowerServoTests
    {
        /// <summary>Parameters that, were the option installed, would load, play, tune and turn on the source, set values and power the noise source.</summary>
        private static PowerServoParameters Parameters(OperationMode mode)
        {
            // UsbConnecttDevs is null when no USB device is present.
            return new PowerServoParameters
            {
                OperationMode = mode, MultiThreadEnable = true,
                ActionMethod = ActionMethodEnum.LoadArb | ActionMethodEnum.PrepareMaster, LoadWaveformType = LoadArbEnum.DoubleArray,
                WaveformReferenceName = "ps", ArbDoubles = new[] { 0.5, 0.0, 0.5, 0.0 }, ArbSampleRate = 1e6, VsgPeerToPeerReferenceName = "p2p",
                VsgCenterFreq = 2e9, OutputPower = 0.0, OutputEnable = true, ArbStateEnable = true,
                MeasurementActives = MeasurementActives.PowerMeasurement, PacketLicenseActives = PacketLicenseActives.UpdateSlot,
                SlotIndex = 1, FileName = "license", WaveformIdentifier = "ps",
                UsbAction = UsbActionStatus.Connect, UsbConnecttDevs = HADS.UsbDeviceManager.Instance.GetUsbDeviceNames().FirstOrDefault(),
                SetGetValueKey = "SOURCE key", SetValue = "set"
            };
        }

        [Fact]
        public void EveryModeIsRefusedWithoutOptionPS1AndDoesNothingElse()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                PimVirtualSource source = (PimVirtualSource)instrument.Hardware.GetSource();
                // The catalog gets a waveform first, so the unchanged-catalog check compares
                // against something.
                source.LoadArbDoubles("kept", new[] { 0.1, 0.1 }, 1e6, 0.1, 1.0);
                string[] catalog = source.GetCatalogContents();
                double frequency = source.Frequency;
                double level = source.Level;
                bool noiseSourceOn = SimulatedNoiseSource.PowerOn;

                // Every defined mode must be refused the same way and leave the source, catalog
                // and noise source as they were.
                foreach (OperationMode mode in Enum.GetValues(typeof(OperationMode)))
                {
                    CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerServo", Parameters(mode));

                    PhysicsInformation refused = Assert.Single(result.ResultInformation);
                    Assert.Equal(InformationType.ErrorInformation, refused.Severity);
                    Assert.EndsWith("HW option PS1 is not installed!", refused.OptionalText);
                    // The completion event is still flagged with the refusal.
                    Assert.True(result.MultiThreadCompleteEvent);
                    Assert.Null(result.UsbDevsName);
                    Assert.Null(result.GetValue);
                    Assert.Null(result.ArbCatalogContents);
                    Assert.Equal(0.0, result.ArbSampleRate);
                    // No input tone means the source never drove the receiver input.
                    Assert.Null(SimulatedInstrument.InputTonePower);
                    Assert.Equal(frequency, source.Frequency);
                    Assert.Equal(level, source.Level);
                    Assert.Equal(catalog, source.GetCatalogContents());
                    Assert.Equal("", source.GetValue("key"));
                    Assert.Equal("", source.Summary());
                    Assert.Equal(noiseSourceOn, SimulatedNoiseSource.PowerOn);
                }
            }
        }

        [Fact]
        public void PreviewReturnsEmptyResultsAndAbortIsTaken()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                PowerServoParameters parameters = Parameters(OperationMode.RunPATestSequence);

                // Preview returns zeroed results of full length (6 ACPR values, 5 spectrum points)
                // without driving the source.
                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("PowerServo", parameters);

                Assert.Empty(preview.ResultInformation);
                Assert.False(preview.ServoPass);
                Assert.Equal(new double[6], preview.AcprValue);
                Assert.Equal(new double[5], preview.SpectrumData);
                Assert.Null(SimulatedInstrument.InputTonePower);

                List<IPhysicsParameters> aborted = new List<IPhysicsParameters>();
                // Abort must hand the very parameters instance to RequestAborted.
                instrument.Server.RequestAborted += (sender, args) => aborted.Add(args.Parameters);
                instrument.Server.Abort("PowerServo", parameters);
                Assert.Same(parameters, Assert.Single(aborted));
            }
        }
    }
}
