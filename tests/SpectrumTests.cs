/*
 * Runs stepped-bucket spectrum requests against a simulated instrument and checks what comes back:
 * the preview figures, the error for an unreachable resolution bandwidth, the tone and noise
 * levels in each output format, the trigger and gate handed to the engine, zero span, abort, and
 * the swept-bucket request. Each test builds its own instrument inside a using block and starts
 * from the shared Sweep parameters, changing only what it tests. Tests that expect the tone call
 * Acquisition.SourceOn before serving. The trigger and gate values are read back from the
 * simulated data adapter after the request has been served.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.SteppedBuckets;
using Keysight.M9000.PowerSpectralEngine;
using Xunit;
using SweptBuckets = Agilent.SAPhysics.SweptBuckets;
using TriggerSlope = Agilent.Physics.TriggerSlope;
using TriggerSource = Agilent.Physics.TriggerSource;

namespace SAHardwareControl.Tests
{
    public class SpectrumTests
    {
        /// <summary>Noise in the 100 kHz resolution bandwidth: -150 dBm/Hz + 50 dB.</summary>
        private const double NoiseFloor = -100.0;

        /// <summary>401 buckets over 10 MHz around the source's 1 GHz tone, which falls in bucket 200.</summary>
        private static SteppedBucketsParameters Sweep(int detectors)
        {
            // All three detector modes are always filled, so only NumDetectors decides how many
            // data arrays the sweep returns. The 401 buckets across 10 MHz sit 25 kHz apart (10e6
            // / 400).
            return new SteppedBucketsParameters
            {
                CenterFrequency = 1e9, Span = 10e6, DataAmount = 401, SweepTime = 0.01, ResolutionBW = 100e3, VideoBW1 = 100e3,
                NumDetectors = detectors, DetectorMode1 = DetectorMode.Rms, DetectorMode2 = DetectorMode.Maximum,
                DetectorMode3 = DetectorMode.Sample, FrontEndSetup = Acquisition.FrontEnd()
            };
        }

        private static SimulatedDataAdapter Adapter(Instrument instrument)
        {
            // The receiver's data adapter is cast to the simulated type so a test can read back
            // the Trigger and Gate that the sweep passed to it.
            return (SimulatedDataAdapter)instrument.Hardware.GetReceiver().DataAdapter;
        }

        /// <summary>
        /// Checks only three buckets, each rounded to one decimal place: the centre bucket at the
        /// tone power and both end buckets at the noise floor.
        /// </summary>
        private static void AssertSpectrum(double[] data)
        {
            Assert.Equal(401, data.Length);
            Assert.Equal(Acquisition.TonePower, data[200], 1);
            Assert.Equal(NoiseFloor, data[0], 1);
            Assert.Equal(NoiseFloor, data[400], 1);
        }

        [Fact]
        public void PreviewGivesTheBucketsResolutionAndSweepTime()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Preview returns the figures a sweep would have without serving it; the result is
                // cast because Preview does not return the typed result.
                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("SteppedBuckets", Sweep(1));
                Assert.Equal(401, preview.NumberOfBuckets);
                Assert.Equal(100e3, preview.ActualResolutionBW);
                Assert.Equal(0.01, preview.EquivalentSweepTime);

                // An RBW of 200 MHz cannot be reached, and Preview reports it as zero buckets,
                // zero RBW and zero sweep time rather than as an error.
                SteppedBucketsParameters unreachable = Sweep(1);
                unreachable.ResolutionBW = 200e6;
                preview = (CompleteEventArgs)instrument.Server.Preview("SteppedBuckets", unreachable);
                Assert.Equal(0, preview.NumberOfBuckets);
                Assert.Equal(0, preview.ActualResolutionBW);
                Assert.Equal(0, preview.EquivalentSweepTime);
            }
        }

        [Fact]
        public void ASweepWithAnUnreachableResolutionBandwidthIsAnErrorWithoutTheLastSweepsValues()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // A good sweep is served first so the test can show that the failed sweep does not
                // carry over this sweep's bucket count and RBW.
                instrument.Serve<CompleteEventArgs>("SteppedBuckets", Sweep(1));
                SteppedBucketsParameters unreachable = Sweep(1);
                unreachable.ResolutionBW = 200e6;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("SteppedBuckets", unreachable);

                // Assert.Single requires exactly one result-information entry, and that entry must
                // be the setup error.
                Assert.Contains("cannot be set up", Assert.Single(result.ResultInformation).OptionalText);
                Assert.Equal(0, result.NumberOfBuckets);
                Assert.Equal(0, result.ActualResolutionBW);
            }
        }

        [Fact]
        public void SweepShowsTheToneInItsBucketAndTheNoiseFloorElsewhere()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);

                // Three detectors (RMS, maximum and sample) must all show the same tone and floor
                // to within 0.1 dB.
                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("SteppedBuckets", Sweep(3));

                Assert.Empty(result.ResultInformation);
                Assert.Equal(401, result.NumberOfBuckets);
                Assert.Equal(100e3, result.ActualResolutionBW);
                Assert.False(result.ADCOverRange);
                AssertSpectrum(result.Data1);
                AssertSpectrum(result.Data2);
                AssertSpectrum(result.Data3);
            }
        }

        [Fact]
        public void ANarrowSpanKeepsTheToneInTheCenterBucket()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                SteppedBucketsParameters parameters = Sweep(1);
                // At 1 MHz span the buckets are 2.5 kHz apart, so bucket 220 is 50 kHz (half the
                // RBW) above the tone and still reads tone power, while bucket 221 at 52.5 kHz is
                // back at the floor.
                parameters.Span = 1e6;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters);

                Assert.Empty(result.ResultInformation);
                Assert.Equal(401, result.Data1.Length);
                Assert.Equal(Acquisition.TonePower, result.Data1[200], 1);
                Assert.Equal(Acquisition.TonePower, result.Data1[220], 1);
                Assert.Equal(NoiseFloor, result.Data1[221], 1);
                Assert.Equal(NoiseFloor, result.Data1[0], 1);
            }
        }

        [Fact]
        public void ANarrowSpanFillsARightSizedClientBuffer()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                SteppedBucketsParameters parameters = Sweep(1);
                parameters.Span = 1e6;
                // With 101 buckets across 1 MHz the spacing is 10 kHz, so the tone lands in centre
                // bucket 50 of the 101-element buffer.
                parameters.DataAmount = 101;
                float[] buffer = new float[101];
                parameters.DataFormat = DataFormat.ClientSideBuffers;
                parameters.DataMarshallingObject = new DataMarshallingObject();
                // Detector = 1 binds this buffer to the first detector. The test reads the
                // spectrum from the buffer, not from the result.
                parameters.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer { ClientBuffer = buffer, Detector = 1 });

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters);

                Assert.Empty(result.ResultInformation);
                Assert.Equal(Acquisition.TonePower, buffer[50], 1);
                Assert.Equal(NoiseFloor, buffer[0], 1);
            }
        }

        [Fact]
        public void FloatAndClientSideBuffersFormatsCarryTheSpectra()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                SteppedBucketsParameters parameters = Sweep(1);
                // In single-precision format Data1 stays null and the spectrum arrives in
                // Data1Float, which is widened to double for AssertSpectrum.
                parameters.DataFormat = DataFormat.Single_PrecisionFloatingPoint;

                CompleteEventArgs floats = instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters);

                Assert.Null(floats.Data1);
                AssertSpectrum(floats.Data1Float.Select(f => (double)f).ToArray());

                // Client buffers may be double or float arrays, one per detector, and in this
                // format neither appears in Data1.
                double[] detector1 = new double[401];
                float[] detector2 = new float[401];
                parameters = Sweep(2);
                parameters.DataFormat = DataFormat.ClientSideBuffers;
                parameters.DataMarshallingObject = new DataMarshallingObject();
                parameters.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer { ClientBuffer = detector1, Detector = 1 });
                parameters.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer { ClientBuffer = detector2, Detector = 2 });

                CompleteEventArgs buffers = instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters);

                Assert.Empty(buffers.ResultInformation);
                Assert.Null(buffers.Data1);
                AssertSpectrum(detector1);
                AssertSpectrum(detector2.Select(f => (double)f).ToArray());
            }
        }

        [Fact]
        public void AGatedTriggeredSweepPassesTheGateAndTriggerToTheEngine()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                SteppedBucketsParameters parameters = Sweep(1);
                // Every trigger and gate field is set to a non-default value so the mapping
                // asserted below can be seen for each of them.
                parameters.TriggerSource = TriggerSource.SPAR_VideoTrigger;
                parameters.TriggerLevel = -50.0;
                parameters.TriggerDelay = 1e-3;
                parameters.TriggerSlope = TriggerSlope.Falling;
                parameters.TriggerHoldoff = 1.0;
                parameters.GateEnable = true;
                parameters.GateSource = GateSource.SPARE3;
                parameters.GateLength = 2e-3;
                parameters.GateDelay = 5e-4;
                parameters.GateLevel = -40.0;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters);

                Assert.Empty(result.ResultInformation);
                AssertSpectrum(result.Data1);
                ITrigger trigger = Adapter(instrument).Trigger;
                // The video trigger maps to VideoThreshold and Falling maps to Negative.
                Assert.Equal(Keysight.M9000.PowerSpectralEngine.TriggerSource.VideoThreshold, trigger.Source);
                Assert.Equal(-50.0, trigger.Level);
                Assert.Equal(1e-3, trigger.Delay);
                Assert.Equal(Keysight.M9000.PowerSpectralEngine.TriggerSlope.Negative, trigger.Slope);
                Assert.Equal(HoldoffStyle.Trigger, trigger.HoldoffStyle);
                // A holdoff of 1.0 in the parameters reaches the engine as 1e-4 with the trigger
                // holdoff style, compared to 12 decimal places.
                Assert.Equal(1e-4, trigger.Holdoff, 12);
                ISteppedSpectrumGate gate = Adapter(instrument).Gate;
                Assert.True(gate.Enabled);
                Assert.Equal(Keysight.M9000.PowerSpectralEngine.TriggerSource.Rpg, gate.Source);
                Assert.Equal(PxiTrigger.Trigger2, gate.PxiSource);
                Assert.Equal(2e-3, gate.Length);
                Assert.Equal(5e-4, gate.Delay);
                Assert.Equal(-40.0, gate.Level);
                // None of the parameters sets a gate holdoff, yet the engine's gate is asserted to
                // carry 4e-9.
                Assert.Equal(4e-9, gate.Holdoff);
            }
        }

        [Fact]
        public void ZeroSpanMeasuresPowerVersusTimeAtTheCenterFrequency()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                SteppedBucketsParameters parameters = Sweep(1);
                // With zero span all 101 points are taken at the 1 GHz centre, so every one must
                // read the tone power.
                parameters.Span = 0.0;
                parameters.DataAmount = 101;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters);

                Assert.Empty(result.ResultInformation);
                Assert.Equal(101, result.NumberOfBuckets);
                Assert.Equal(101, result.Data1.Length);
                Assert.All(result.Data1, p => Assert.Equal(Acquisition.TonePower, p, 1));
                // This sweep enables no gate, and no gate object reaches the adapter.
                Assert.Null(Adapter(instrument).Gate);
            }
        }

        [Fact]
        public void AnAbortEndsASweep()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                SteppedBucketsParameters parameters = Sweep(1);
                // A 30 s sweep time keeps the sweep running long enough to be aborted, and the
                // Guid identifies the request being aborted.
                parameters.SweepTime = 30.0;
                parameters.Guid = Guid.NewGuid();

                Task<CompleteEventArgs> sweep = Task.Run(() => instrument.Serve<CompleteEventArgs>("SteppedBuckets", parameters));
                // Abort is re-sent every 50 ms, up to 100 times, until the task ends. This covers
                // an abort that arrives before the served sweep has begun.
                for (int i = 0; i < 100 && !sweep.Wait(50); i++)
                {
                    instrument.Server.Abort("SteppedBuckets", parameters);
                }

                Assert.True(sweep.Wait(5000));
                // An aborted sweep reports no error but returns no data.
                Assert.Empty(sweep.Result.ResultInformation);
                Assert.Null(sweep.Result.Data1);
            }
        }

        [Fact]
        public void SweptBucketsReturnsItsResultWithTheUnsupportedTrace()
        {
            using (Instrument instrument = Instrument.Simulated())
            using (TraceRecorder trace = new TraceRecorder(SourceLevels.Error))
            {
                SweptBuckets.SweptBucketsParameters parameters = new SweptBuckets.SweptBucketsParameters { RequestID = Guid.NewGuid() };

                SweptBuckets.CompleteEventArgs result = instrument.Serve<SweptBuckets.CompleteEventArgs>("SweptBuckets", parameters);

                Assert.Empty(result.ResultInformation);
                // The request is not supported, yet the result still comes back with the caller's
                // RequestID and no result information; the only sign is the error trace.
                Assert.Equal(parameters.RequestID, result.RequestID);
                Assert.Contains("Error: SweptBucketsAlgorithm Unsupported request", trace.Text);
            }
        }
    }
}
