/*
 * Serves the PowerAcquisition request on a simulated instrument and checks the buckets each
 * detector returns, the float data format, previews, bandwidth errors and the path taken with
 * temperature compensation off. Parameters builds a 1 GHz, 1 MHz, 1 ms, 100-point request for up
 * to three detectors. Detect serves that request, requires a result with no messages and 100
 * buckets, and returns one array per requested detector. Tests that need a signal call
 * Acquisition.SourceOn first, while the noise test sets the source itself. The test that switches
 * temperature compensation off switches it back on in a finally block.
 */
using System;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.Alignment;
using Agilent.SAPhysics.PowerAcquisition;
using Xunit;
using CompleteEventArgs = Agilent.SAPhysics.PowerAcquisition.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class PowerAcquisitionTests
    {
        /// <summary>
        /// Detector slots beyond those passed are filled with Sample but stay unused, because
        /// NumDetectors limits them. At least one detector must be passed, or detectors[0] throws.
        /// </summary>
        private static PowerAcquisitionParameters Parameters(params DetectorMode[] detectors)
        {
            return new PowerAcquisitionParameters
            {
                CenterFrequency = 1e9, AcquisitionBW = 1e6, AcquisitionTime = 1e-3, AcquisitionPoints = 100,
                FilterShape = RBWType.GaussNoOverlap, FrontEndSetup = Acquisition.FrontEnd(), NumDetectors = detectors.Length,
                DetectorMode1 = detectors[0], DetectorMode2 = detectors.Length > 1 ? detectors[1] : DetectorMode.Sample,
                DetectorMode3 = detectors.Length > 2 ? detectors[2] : DetectorMode.Sample
            };
        }

        /// <summary>
        /// Every caller must keep AcquisitionPoints at 100, because the bucket count is asserted
        /// here before any data is returned.
        /// </summary>
        private static double[][] Detect(Instrument instrument, PowerAcquisitionParameters parameters)
        {
            CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerAcquisition", parameters);
            Assert.Empty(result.ResultInformation);
            Assert.Equal(100, result.NumberOfBuckets);
            // Take keeps only as many of Data1..Data3 as detectors were requested, so whatever the
            // unused slots hold is dropped.
            return new[] { result.Data1, result.Data2, result.Data3 }.Take(parameters.NumDetectors).ToArray();
        }

        private static void SetTemperatureCompensation(Instrument instrument, bool on)
        {
            // The alignment is served as a single step (TotalCount 1, index 0), and its Data
            // carries the on/off flag.
            instrument.Server.Serve(instrument.Server.GetAlignment("TemperatureCorrections"),
                new AlignmentParameters { TotalCount = 1, CurrentIndex = 0, Data = on });
        }

        [Fact]
        public void EveryDetectorReturnsTheBucketsOfTheInput()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                PowerAcquisitionParameters peaks = Parameters(DetectorMode.Sample, DetectorMode.MaxPeak, DetectorMode.MinPeak);
                PowerAcquisitionParameters averages = Parameters(DetectorMode.Average, DetectorMode.Average, DetectorMode.Average);
                averages.AverageDetectorType1 = VBWAverageType.Log;
                averages.AverageDetectorType2 = VBWAverageType.RMS;
                averages.AverageDetectorType3 = VBWAverageType.Voltage;

                // The seven arrays come in this order: Sample, MaxPeak, MinPeak, then Log, RMS and
                // Voltage averages, then RosenFell.
                double[][] data = Detect(instrument, peaks).Concat(Detect(instrument, averages))
                    .Concat(Detect(instrument, Parameters(DetectorMode.RosenFell))).ToArray();

                Assert.Equal(7, data.Length);
                // With a tone at the input, every detector reads the tone power within 0.5 dB in
                // each bucket.
                Assert.All(data, d => Assert.All(d, v => Assert.Equal(Acquisition.TonePower, v, 0.5)));
                // Indices 1 and 2 are the MaxPeak and MinPeak arrays, so the peak detector must
                // read strictly above the minimum in every bucket.
                Assert.All(Enumerable.Range(0, 100), i => Assert.True(data[1][i] > data[2][i]));
            }
        }

        [Fact]
        public void TheAverageDetectorsScaleTheNoiseAsTheirAverageDoes()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                ((PimVirtualSource)instrument.Hardware.GetSource()).SetOutput(1e9, -10.0, false);
                PowerAcquisitionParameters parameters = Parameters(DetectorMode.Average, DetectorMode.Average, DetectorMode.Average);
                parameters.AverageDetectorType1 = VBWAverageType.Log;
                parameters.AverageDetectorType2 = VBWAverageType.RMS;
                parameters.AverageDetectorType3 = VBWAverageType.Voltage;

                // No tone is switched on here, so each mean is a noise level averaged over the 100
                // buckets.
                double[] mean = Detect(instrument, parameters).Select(d => d.Average()).ToArray();

                // 41 samples a bucket, at 41 times the 99 kHz bucket rate
                Assert.Equal(SimulatedInstrument.NoisePower(41 * 99e3), mean[1], 0.5);
                // For Gaussian noise, a log average reads about 2.5 dB below the power (RMS)
                // average.
                Assert.Equal(-2.5, mean[0] - mean[1], 0.5);
                // A voltage average of the same noise reads about 1.05 dB below the RMS average.
                Assert.Equal(-1.05, mean[2] - mean[1], 0.5);
            }
        }

        [Fact]
        public void DataFormatFloatArrayReturnsFloats()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                PowerAcquisitionParameters parameters = Parameters(DetectorMode.Sample);
                // With the float format, the data arrives in Data1Float and Data1 is left null.
                parameters.DataFormat = DataFormat.DataFormatFloatArray;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerAcquisition", parameters);

                Assert.Empty(result.ResultInformation);
                Assert.Null(result.Data1);
                Assert.Equal(100, result.Data1Float.Length);
                Assert.All(result.Data1Float, v => Assert.Equal(Acquisition.TonePower, v, 0.5));
            }
        }

        [Fact]
        public void APreviewResolvesTheSettingsWithoutAcquiringAndNeedsAFrontEndSetup()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                PowerAcquisitionParameters parameters = Parameters(DetectorMode.Sample);
                // A 10 ms time is used so the preview can show that the actual acquisition time is
                // resolved to the requested value.
                parameters.AcquisitionTime = 1e-2;

                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("PowerAcquisition", parameters);

                PhysicsAlgorithm algorithm = (PhysicsAlgorithm)instrument.Server.GetAlgorithm("PowerAcquisition");
                // Errors from a preview are read from the algorithm rather than from the result.
                // Selecting the texts lets a failing assertion show what was reported.
                Assert.Empty(algorithm.RetrieveErrorInfo().Select(i => i.OptionalText));
                Assert.Equal(100, preview.AcquisitionPoints);
                Assert.Equal(1e-2, preview.ActualAcquisitionTime, 12);
                Assert.Equal(1e6, preview.ActualAcquisitionBW);
                // A preview resolves the settings only, so it returns no data.
                Assert.Null(preview.Data1);

                parameters.FrontEndSetup = null;
                instrument.Server.Preview("PowerAcquisition", parameters);
                // Without a FrontEndSetup, the preview reports exactly one error.
                Assert.Contains("FrontEndSetup missing", Assert.Single(algorithm.RetrieveErrorInfo()).OptionalText);
            }
        }

        [Fact]
        public void ABandwidthTheReceiverCannotMeetIsAnError()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                PowerAcquisitionParameters parameters = Parameters(DetectorMode.Sample);
                // A 1 GHz bandwidth cannot be met by the receiver, so a single message is returned
                // and no data.
                parameters.AcquisitionBW = 1e9;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerAcquisition", parameters);

                Assert.Contains("cannot be met", Assert.Single(result.ResultInformation).OptionalText);
                Assert.Null(result.Data1);
            }
        }

        [Fact]
        public void WithoutTemperatureCompensationData1HoldsTheReceiversPowerReading()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                SetTemperatureCompensation(instrument, false);
                // The finally block puts compensation back on whether or not an assertion fails.
                try
                {
                    PowerAcquisitionParameters parameters = Parameters(DetectorMode.Sample);
                    parameters.AcquisitionPoints = 5;

                    CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("PowerAcquisition", parameters);

                    Assert.Empty(result.ResultInformation);
                    Assert.Equal(5, result.NumberOfBuckets);
                    // Here 1 MHz is requested but 4 MHz is reported as actual on this path.
                    Assert.Equal(4e6, result.ActualAcquisitionBW);
                    double reading = SimulatedInstrument.MeasuredPower(1e9, 1e6);
                    Assert.Equal(reading, result.Data1[0]);
                    // The first bucket must equal the double reading exactly, while the other four
                    // match it only after rounding to float.
                    Assert.All(result.Data1.Skip(1), v => Assert.Equal((float)reading, v));

                    parameters.FrontEndSetup = null;
                    result = instrument.Serve<CompleteEventArgs>("PowerAcquisition", parameters);
                    // On this path, a null FrontEndSetup is reported with a different text than
                    // the preview gives, and no data is returned.
                    Assert.Contains(result.ResultInformation, i => i.OptionalText.Contains("FrontEndSetup should not be null"));
                    Assert.Null(result.Data1);
                }
                finally
                {
                    SetTemperatureCompensation(instrument, true);
                }
            }
        }
    }
}
