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
                parameters.AcquisitionTime = 1e-3;

                CompleteEventArgs doubles = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                Assert.Empty(doubles.ResultInformation);
                Assert.Equal(1563, doubles.AcquisitionPoints);
                Assert.Equal(6.4e-7, doubles.SampleInterval, 12);
                Assert.Equal(1.25e6, doubles.ActualIFBW, 3);
                Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(doubles.Data, 1563), 1);
                Assert.Null(doubles.DataFloat);

                parameters.DataFormat = DataFormat.Complex32;
                CompleteEventArgs floats = instrument.Serve<CompleteEventArgs>("IQPairs", parameters);
                Assert.Equal(1563, floats.AcquisitionPoints);
                Assert.Null(floats.Data);
                Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(floats.DataFloat.Select(f => (double)f).ToArray(), 1563), 1);
            }
        }
    }
}
