using System.Diagnostics;
using System.Text;
using Agilent.Physics.Logging;
using Agilent.SAPhysics.DANLBuckets;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class DANLBucketsTests
    {
        private sealed class Recorder : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();

            public override void Write(string message)
            {
                Text.Append(message);
            }

            public override void WriteLine(string message)
            {
                Text.AppendLine(message);
            }
        }

        [Fact]
        public void DANLBucketsReturnsItsResultWithTheUnsupportedTrace()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Recorder recorder = new Recorder();
                SourceLevels level = PhysicsTrace.TraceLevel;
                Trace.Listeners.Add(recorder);
                PhysicsTrace.TraceLevel = SourceLevels.Error;
                try
                {
                    CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("DANLBuckets", new DANLBucketsParameters());

                    Assert.Empty(result.ResultInformation);
                    Assert.Contains("Error: Agilent.SAPhysics.DANLBuckets.DANLBucketsAlgorithm.Execute - unsupported", recorder.Text.ToString());
                }
                finally
                {
                    PhysicsTrace.TraceLevel = level;
                    Trace.Listeners.Remove(recorder);
                }
            }
        }
    }
}
