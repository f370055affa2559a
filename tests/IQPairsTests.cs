/*
 * Drives the IQPairs request on a simulated instrument after Acquisition.SourceOn, checking point
 * counts, sample intervals, IF bandwidths and the power computed from the returned samples. The
 * tests cover each place the samples can go: doubles in Data, floats in DataFloat, caller-owned
 * client buffers, raw ADC values, and a deep capture that a separate CapturePlayback request reads
 * back under a resource lock. Other tests cover replies without data: setup only, preview, refused
 * input, and an abort sent from the test thread while the request runs on another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.ResourceLock;
using CompleteEventArgs = Agilent.SAPhysics.IQPairs.CompleteEventArgs;
using Xunit;
using Playback = Agilent.SAPhysics.CapturePlayback;

namespace SAHardwareControl.Tests
{
    public class IQPairsTests
    {
        [Fact]
        public void Complex64AndComplex32ReturnTheResolvedPairsOfTheInput()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                IQPairsParameters parameters = Acquisition.IQ(0);
                // The time sets the length. 1e-3 s divided by the 6.4e-7 s interval is 1562.5,
                // which the reply reports as 1563 points.
                parameters.AcquisitionTime = 1e-3;

                CompleteEventArgs doubles = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                Assert.Empty(doubles.ResultInformation);
                Assert.Equal(1563, doubles.AcquisitionPoints);
                Assert.Equal(6.4e-7, doubles.SampleInterval, 12);
                // The IF bandwidth is 0.8 of the sample rate: 1 / 6.4e-7 s is 1.5625e6 samples per
                // second, and 0.8 of that is 1.25e6 Hz.
                Assert.Equal(1.25e6, doubles.ActualIFBW, 3);
                Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(doubles.Data, 1563), 1);
                // Complex64 fills only Data. Complex32 below reuses the same parameters and fills
                // only DataFloat.
                Assert.Null(doubles.DataFloat);

                parameters.DataFormat = DataFormat.Complex32;
                CompleteEventArgs floats = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                Assert.Equal(1563, floats.AcquisitionPoints);
                Assert.Null(floats.Data);
                Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(floats.DataFloat.Select(f => (double)f).ToArray(), 1563), 1);
            }
        }

        [Fact]
        public void ClientSideBuffersFillsEveryClientBuffer()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                double[] buffer = new double[2000];
                float[] floats = new float[2000];
                IQPairsParameters parameters = Acquisition.IQ(1000);
                parameters.DataFormat = DataFormat.ClientSideBuffers;
                parameters.DataMarshallingObject = new DataMarshallingObject();
                parameters.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer { ClientBuffer = buffer });
                parameters.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer { ClientBuffer = floats });

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);

                Assert.Empty(result.ResultInformation);
                Assert.Equal(1000, result.AcquisitionPoints);
                Assert.Null(result.Data);
                Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(buffer, 1000), 1);
                // Element by element, the float buffer equals the double buffer cast to float, so
                // both buffers receive the same samples.
                Assert.Equal(buffer.Select(d => (float)d), floats);
            }
        }

        [Fact]
        public void ADCDirectReturnsTheRealSamplesOfTheADC()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                IQPairsParameters parameters = Acquisition.IQ(4000);
                // With ADCDirect the reply sets RealNumbers and uses a 2.5e-9 s interval, that is
                // 4e8 samples per second.
                parameters.ADCDirect = true;

                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);

                Assert.Empty(result.ResultInformation);
                Assert.True(result.RealNumbers);
                Assert.Equal(4000, result.AcquisitionPoints);
                Assert.Equal(2.5e-9, result.SampleInterval, 15);
                // Only the first 4000 values, one per point for real data, are checked.
                double[] samples = result.Data.Take(4000).ToArray();
                // Every sample is a whole number, and the signal gives both positive and negative
                // values.
                Assert.All(samples, s => Assert.Equal(Math.Round(s), s));
                Assert.True(samples.Max() > 0 && samples.Min() < 0);
            }
        }

        [Fact]
        public void SetupOnlyAndPreviewResolveTheSettingsWithoutData()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IQPairsParameters parameters = Acquisition.IQ(1000);
                // ArbitrarySampleRate moves the interval from 6.4e-7 to 8e-7 s. The bandwidth
                // stays at 0.8 of the rate: 1 / 8e-7 is 1.25e6, and 0.8 of that is 1e6 Hz.
                // SetupOnly returns these settings and the point count but leaves Data null.
                parameters.ArbitrarySampleRate = true;
                parameters.SetupOnly = true;

                CompleteEventArgs setup = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                Assert.Empty(setup.ResultInformation);
                Assert.Equal(1000, setup.AcquisitionPoints);
                Assert.Equal(8e-7, setup.SampleInterval, 12);
                Assert.Equal(1e6, setup.ActualIFBW, 3);
                Assert.Null(setup.Data);

                // A preview with default settings sets PredictSettings and returns the interval
                // and bandwidth, but it leaves AcquisitionPoints at 0 even though 1000 were asked.
                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("IQPairs", Acquisition.IQ(1000));
                Assert.True(preview.PredictSettings);
                Assert.Equal(6.4e-7, preview.SampleInterval, 12);
                Assert.Equal(1.25e6, preview.ActualIFBW, 3);
                Assert.Equal(0, preview.AcquisitionPoints);
                Assert.Null(preview.Data);
            }
        }

        [Fact]
        public void AnUnusableInputGivesTheCodesWarning()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IQPairsParameters noFrontEnd = Acquisition.IQ(100);
                // A null FrontEndSetup only adds an information entry; the acquisition still
                // returns its 100 points.
                noFrontEnd.FrontEndSetup = null;
                CompleteEventArgs acquired = instrument.Serve<CompleteEventArgs>("IQPairs", noFrontEnd);
                Assert.EndsWith("FrontEndSetup should not be null", Assert.Single(acquired.ResultInformation).OptionalText);
                Assert.Equal(100, acquired.AcquisitionPoints);

                IQPairsParameters shortBuffer = Acquisition.IQ(100);
                shortBuffer.DataFormat = DataFormat.ClientSideBuffers;
                shortBuffer.DataMarshallingObject = new DataMarshallingObject();
                shortBuffer.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer { ClientBuffer = new double[10] });
                // A 10-element buffer for 100 points, which need 200, makes the request remove
                // that buffer from the caller's DataMarshallingObject and acquire nothing.
                CompleteEventArgs refused = instrument.Serve<CompleteEventArgs>("IQPairs", shortBuffer);
                PhysicsInformation warning = Assert.Single(refused.ResultInformation);
                Assert.Equal(InformationType.ErrorInformation, warning.Severity);
                Assert.Contains("ClientSideBuffer 0 holds 10 elements, 200 needed", warning.OptionalText);
                Assert.Contains("Removing ClientSideBuffer 0 from the DataMarshallingObject", warning.OptionalText);
                Assert.Empty(shortBuffer.DataMarshallingObject.ClientBuffers);
                Assert.Equal(0, refused.AcquisitionPoints);
            }
        }

        [Fact]
        public void ADeepCaptureUnderTheDigitizerLockIsReadBackThroughCapturePlayback()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                IQPairsParameters parameters = Acquisition.IQ(2000);
                parameters.IFType = IFTypes.IF1_40p8;
                parameters.DeepCapture = true;
                parameters.CaptureID = Guid.NewGuid();
                parameters.CaptureName = "deep";

                // No ResourceHandle is set yet, so the reply carries the lock message.
                CompleteEventArgs unlocked = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                Assert.Contains(unlocked.ResultInformation, i => i.OptionalText.EndsWith("Deep capture resource must be locked before making a DeepCapture measurement"));

                // The handle from locking DigitizerWidebandIF must go into both the capture and
                // the playback read. The finally block releases it even when an assertion fails.
                Guid handle = Acquisition.Lock(instrument, Guid.NewGuid(), ResourcesToAcquireEnum.DigitizerWidebandIF);
                try
                {
                    parameters.ResourceHandle = handle;
                    CompleteEventArgs captured = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                    Assert.Empty(captured.ResultInformation);
                    Assert.Equal(2000, captured.AcquisitionPoints);
                    // A deep capture stores the samples under CaptureID instead of returning them
                    // in Data. The READ below fetches them with the same CaptureID and handle.
                    Assert.Null(captured.Data);

                    Playback.CompleteEventArgs read = instrument.Serve<Playback.CompleteEventArgs>("CapturePlayback", new Playback.CapturePlaybackParameters
                    {
                        Operation = Playback.OperationEnum.READ, CaptureID = parameters.CaptureID, ResourceHandle = handle, Length = 2000
                    });
                    Assert.True(read.SuccessfulOperation);
                    Assert.Equal(2000, read.DataLength);
                    Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(read.Data, 2000), 1);
                }
                finally
                {
                    Acquisition.Release(instrument, handle);
                }
            }
        }

        [Fact]
        public void AnAbortEndsALongAcquisition()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IQPairsParameters parameters = Acquisition.IQ(0);
                parameters.IFBW = 1e3;
                parameters.ArbitrarySampleRate = true;
                // A 1e3 Hz bandwidth with an arbitrary rate and 30 s of acquisition runs far
                // longer than the polling below allows, so only an abort can end it in time.
                parameters.AcquisitionTime = 30.0;
                // A fresh Guid goes on the parameters object that both the running request and
                // each Abort call receive.
                parameters.Guid = Guid.NewGuid();

                Task<CompleteEventArgs> acquisition = Task.Run(() => instrument.Serve<CompleteEventArgs>("IQPairs", parameters));
                // The abort is resent every 50 ms, up to 100 times (about 5 s), so an abort that
                // arrives before the request has started is followed by more. The loop stops as
                // soon as the task completes.
                for (int i = 0; i < 100 && !acquisition.Wait(50); i++)
                {
                    instrument.Server.Abort("IQPairs", parameters);
                }

                Assert.True(acquisition.IsCompleted);
                Assert.Contains(acquisition.Result.ResultInformation, i => i.OptionalText == "Acquisition was aborted");
            }
        }
    }
}
