/*
 * Serves a DANLBuckets request on the simulated instrument and checks it completes with no result
 * information. Meanwhile an Error-level trace must record that its Execute is unsupported.
 */
using System.Diagnostics;
using Agilent.SAPhysics.DANLBuckets;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class DANLBucketsTests
    {
        [Fact]
        public void DANLBucketsReturnsItsResultWithTheUnsupportedTrace()
        {
            // The recorder collects trace output at Error level while the request runs.
            using (Instrument instrument = Instrument.Simulated())
            using (TraceRecorder trace = new TraceRecorder(SourceLevels.Error))
            {
                CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("DANLBuckets", new DANLBucketsParameters());

                Assert.Empty(result.ResultInformation);
                Assert.Contains("Error: Agilent.SAPhysics.DANLBuckets.DANLBucketsAlgorithm.Execute - unsupported", trace.Text);
            }
        }
    }
}
