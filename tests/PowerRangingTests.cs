/*
 * Serves the PowerRanging request on a simulated instrument and checks the front-end setups, noise
 * floors and peak-power limits it returns. Parameters always supplies two-entry arrays for
 * frequency, peak power, mixer offset, peak-to-average ratio and gain, and sets NumAcquisitions
 * and the mode array from the modes passed. Index i of each array describes acquisition i. The
 * tests cover Optimize and Manual modes, a peak power above the limit behind an external loss and
 * amplitude-correction table, a millimeter acquisition after an RF one, a failing internal request
 * and an unsupported mode. A table added to the shared ExternalAmpCorSetup is reset in a finally
 * block.
 */
using System;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.ExternalAmpCorSetup;
using Agilent.SAPhysics.PowerRanging;
using Xunit;
using CompleteEventArgs = Agilent.SAPhysics.PowerRanging.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class PowerRangingTests
    {
        /// <summary>
        /// Only the first NumAcquisitions entries of the two-entry arrays are meant to be used, so
        /// callers passing more than two modes must replace the arrays.
        /// </summary>
        private static PowerRangingParameters Parameters(params PowerRangingMode[] modes)
        {
            int n = modes.Length;
            return new PowerRangingParameters
            {
                NumAcquisitions = n, RangingMode = modes, CenterFrequency = new[] { 1e9, 2e9 }, PeakPower = new[] { -10.0, 0.0 },
                MixerLevelOffset = new[] { 1.0, 2.0 }, PeakToAveragePowerRatio = new[] { 10.0, 0.0 }, FrontEndGain = new[] { 0.0, 5.0 }
            };
        }

        [Fact]
        public void OptimizeAndManualReturnTheFrontEndSetupsTheNoiseFloorAndThePeakPowerLimits()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Acquisition 0 uses Optimize at 1 GHz and -10 dBm. Acquisition 1 uses Manual with
                // gain 5 and mixer offset 2.
                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerRanging", Parameters(PowerRangingMode.Optimize, PowerRangingMode.Manual));

                Assert.Empty(result.ResultInformation);
                Assert.Equal(new[] { true, true }, result.Success);
                ModularFrontEndSetup optimized = Assert.IsType<ModularFrontEndSetup>(result.Result[0]);
                // An optimized acquisition comes back with its mode reported as AutoMode, not
                // Optimize.
                Assert.Equal(PowerRangingMode.AutoMode, optimized.RangingMode);
                Assert.Equal(1e9, optimized.Frequency);
                Assert.Equal(-10.0, optimized.NominalPower);
                Assert.Equal(10.0, optimized.PeakToAveragePowerRatio);
                ManualFrontEndSetup manual = Assert.IsType<ManualFrontEndSetup>(result.Result[1]);
                Assert.Equal(5.0, manual.FrontEndGain);
                Assert.Equal(2.0, manual.NominalMixerLevelOffset);
                Assert.Equal(new[] { SimulatedInstrument.NoiseFloorDbmPerHz, SimulatedInstrument.NoiseFloorDbmPerHz }, result.NoiseFloor);
                Assert.Equal(PimVirtualRx.FullScalePower, result.MaxPeakPower);
                // The lowest peak power the instrument accepts equals the simulated noise power in
                // 160 MHz.
                Assert.Equal(SimulatedInstrument.NoisePower(160e6), result.MinPeakPower);
            }
        }

        [Fact]
        public void APeakPowerAboveTheLimitIsRangedToTheLimitBehindTheExternalLossAndItsAmpCorTable()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Guid owner = Guid.NewGuid();
                // The "cable" table holds 1 dB at 0.5 GHz and 3 dB at 1.5 GHz. At the 1 GHz of
                // this request, interpolation gives 2 dB.
                instrument.Server.Serve("ExternalAmpCorSetup", new ExternalAmpCorSetupParameters
                {
                    RequestMode = ExtAmpCorRequestMode.Add, GUID = owner, ID = "cable", Frequency = new[] { 0.5e9, 1.5e9 }, Amplitude = new[] { 1.0, 3.0 }
                });
                try
                {
                    PowerRangingParameters parameters = Parameters(PowerRangingMode.Optimize);
                    parameters.PeakPower = new[] { 30.0 };
                    // "unknown" names no table, and it is still passed through to the returned
                    // setup.
                    parameters.ExternalLossData = new[] { new ExternalLossData { ExternalAtten = 4.0, ExtAmpCorIDs = new[] { "cable", "unknown" } } };

                    CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerRanging", parameters);

                    // A 30 dBm peak is above what can be ranged, so the acquisition is marked
                    // unsuccessful but a setup is still returned.
                    Assert.Equal(new[] { false }, result.Success);
                    ModularFrontEndSetup frontEnd = (ModularFrontEndSetup)result.Result[0];
                    // Worked example: the nominal power is the full-scale power plus 4 dB of
                    // external attenuation plus the 2 dB interpolated from the "cable" table.
                    Assert.Equal(PimVirtualRx.FullScalePower + 4.0 + 2.0, frontEnd.NominalPower);
                    Assert.Equal(4.0, frontEnd.ExternalAtten);
                    Assert.Equal(new[] { "cable", "unknown" }, frontEnd.ExtAmpCorIDs);
                }
                finally
                {
                    // The reset uses the same owner GUID as the Add, which clears the tables this
                    // test added.
                    instrument.Server.Serve("ExternalAmpCorSetup", new ExternalAmpCorSetupParameters { RequestMode = ExtAmpCorRequestMode.Reset, GUID = owner });
                }
            }
        }

        [Fact]
        public void AMillimeterAcquisitionAfterAnRFOneTakesTheNoiseFloorOfTheOpenMpa()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // The MPA must already be open, because the millimeter noise floor asserted below
                // depends on it.
                Assert.True(instrument.Hardware.Mpa.IsOpen);
                PowerRangingParameters parameters = Parameters(PowerRangingMode.Optimize, PowerRangingMode.Optimize);
                // The second acquisition takes the second array entries: 2 GHz and 0 dBm peak
                // power.
                parameters.SignalInput = new[] { SignalInput.RF, SignalInput.Millimeter };

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerRanging", parameters);

                // the E6618A's noise level at 2 GHz, 10 dB worse at 0 dBm input
                Assert.Equal(new[] { SimulatedInstrument.NoiseFloorDbmPerHz, -163.0 + 2.0 + 10.0 }, result.NoiseFloor);
            }
        }

        [Fact]
        public void AFirstRequestThatFailsReturnsTheErrorWithNoCrashData()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                PowerRangingParameters parameters = Parameters(PowerRangingMode.Optimize);
                parameters.NumAcquisitions = 3;

                // The request is served through an algorithm initialized for internal use.
                // NumAcquisitions 3 exceeds the single ranging mode given.
                CompleteEventArgs result = (CompleteEventArgs)instrument.Server.Serve(instrument.Server.InitializeAlgorithmForInternalUse("PowerRanging"), parameters);

                Assert.Single(result.ResultInformation);
                Assert.Equal(new[] { false }, result.Success);
                // All result arrays hold one entry. The expected noise floor here is -100.0, not
                // the simulated floor.
                Assert.Equal(new[] { -100.0 }, result.NoiseFloor);
            }
        }

        [Fact]
        public void AnUnsupportedModeIsAnError()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // The value 7 is cast into PowerRangingMode outside the modes used by the other
                // tests.
                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerRanging", Parameters((PowerRangingMode)7));

                Assert.Equal("PowerRangingAlgorithm - Unsupported mode", Assert.Single(result.ResultInformation).OptionalText);
                Assert.Equal(new[] { false }, result.Success);
                // An unsupported mode still yields a setup, of the manual kind.
                Assert.IsType<ManualFrontEndSetup>(result.Result[0]);
            }
        }
    }
}
