/*
 * Tests the ListSequence request, which runs a list of acquisition steps under a HadsHW resource
 * lock. Sequence builds the list as one normal step and one power accumulation step. Results are
 * checked in the returned Acquisitions, in the AcquisitionComplete and SequencePrepared events
 * recorded by PhysicsServer.ClientHandler, and in each step's data, read back through
 * CapturePlayback or found in client buffers filled during the run. A preview needs no lock and
 * predicts the step settings, while serving a sequence without a lock is refused.
 */
using System;
using System.Linq;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.ListSequence;
using Agilent.SAPhysics.ResourceLock;
using Xunit;
using CompleteEventArgs = Agilent.SAPhysics.ListSequence.CompleteEventArgs;
using Playback = Agilent.SAPhysics.CapturePlayback;

namespace SAHardwareControl.Tests
{
    public class ListSequenceTests
    {
        /// <summary>A normal step of 1 ms, then a power accumulation step of 2 ms with accumulations at 0 and 1 ms, 0.5 ms each.</summary>
        internal static ListSequenceParameters Sequence(Guid resourceHandle)
        {
            // The normal step keeps one accumulation entry but its count is set to 0. The reply's
            // empty PowerAccumulations for this step shows that the count decides.
            ListSequenceAcquisitionInfo normal = Step(CaptureType.Normal, 1e-3, new PowerAccumulationInfo { IFBW = 1e6 });
            normal.NumPowerAccumulations = 0;
            // Two 0.5 ms windows inside the 2 ms step, one starting at 0 and one at 1 ms.
            ListSequenceAcquisitionInfo powerAccumulation = Step(CaptureType.PowerAccumulation, 2e-3,
                new PowerAccumulationInfo { IFBW = 1e6, PowerAccDelay = 0.0, PowerAccTime = 0.5e-3 },
                new PowerAccumulationInfo { IFBW = 1e6, PowerAccDelay = 1e-3, PowerAccTime = 0.5e-3 });
            return new ListSequenceParameters
            {
                NumAcquisitions = 2, ListSequenceAcquisitionInfo = new[] { normal, powerAccumulation }, ResourceHandle = resourceHandle
            };
        }

        /// <summary>
        /// Every step gets a 1 GHz centre, a 1e6 Hz IF bandwidth and 1e-4 s recovery. Each also
        /// gets a new AcquisitionId, which the tests later use as the CaptureID of that step's
        /// stored data.
        /// </summary>
        private static ListSequenceAcquisitionInfo Step(CaptureType captureType, double time, params PowerAccumulationInfo[] accumulations)
        {
            return new ListSequenceAcquisitionInfo
            {
                AcquisitionId = Guid.NewGuid(), CaptureType = captureType, CenterFrequency = 1e9, IFBW = 1e6, AcquisitionTime = time,
                AcquisitionRecovery = 1e-4, FrontEndSetup = Acquisition.FrontEnd(),
                NumPowerAccumulations = accumulations.Length, PowerAccumulationInfo = accumulations
            };
        }

        [Fact]
        public void ASequenceMeasuresEachStepAndStoresItAsACapture()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                Guid handle = Acquisition.Lock(instrument, Guid.NewGuid(), ResourcesToAcquireEnum.HadsHW);
                try
                {
                    PhysicsServer.ClientHandler steps = new PhysicsServer.ClientHandler();
                    // Registering before serving records one AcquisitionCompleteEventArgs per
                    // step, in step order.
                    PhysicsServer.Register(instrument.Server.GetAlgorithm("ListSequence"), "AddAcquisitionCompleteEventHandler", steps, Guid.NewGuid());
                    ListSequenceParameters parameters = Sequence(handle);

                    CompleteEventArgs result = instrument.Serve<CompleteEventArgs>("ListSequence", parameters);

                    Assert.Empty(result.ResultInformation);
                    AcquisitionResults normal = result.Acquisitions[0];
                    AcquisitionResults accumulated = result.Acquisitions[1];
                    // 1251 is 1e-3 s / 8e-7 s = 1250, plus one. The accumulation step's 1876
                    // likewise matches 1.5e-3 s, where its second window ends, rather than its
                    // 2e-3 s step time.
                    Assert.Equal(1251, normal.AcquisitionPoints);
                    Assert.Equal(8e-7, normal.SampleInterval, 12);
                    Assert.Empty(normal.PowerAccumulations);
                    Assert.Equal(1876, accumulated.AcquisitionPoints);
                    Assert.Equal(2, accumulated.PowerAccumulations.Length);
                    Assert.All(accumulated.PowerAccumulations, p => Assert.Equal(Acquisition.TonePower, p, 1));
                    Assert.All(accumulated.ActualPwrAccTime, t => Assert.Equal(5e-4, t, 12));
                    Assert.Equal(new[] { 0, 1 }, steps.AllReceived.Cast<AcquisitionCompleteEventArgs>().Select(a => a.Index));
                    // The last step event carries the same accumulation powers as the final reply.
                    Assert.Equal(accumulated.PowerAccumulations, steps.AllReceived.Cast<AcquisitionCompleteEventArgs>().Last().Result.PowerAccumulations);

                    // The normal step's stored data is read by its CaptureId with the same handle,
                    // on the Operational channel.
                    Playback.CompleteEventArgs read = instrument.Serve<Playback.CompleteEventArgs>("CapturePlayback", new Playback.CapturePlaybackParameters
                    {
                        Operation = Playback.OperationEnum.READ, CaptureID = normal.CaptureId, ResourceHandle = handle,
                        Channel = (int)CapFlags.Operational, Length = 1251
                    });
                    Assert.Equal(1251, read.DataLength);
                    Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(read.Data, 1251), 1);
                }
                finally
                {
                    Acquisition.Release(instrument, handle);
                }
            }
        }

        [Fact]
        public void ASequenceStreamsItsStepsIntoTheClientBuffers()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Acquisition.SourceOn(instrument);
                Guid handle = Acquisition.Lock(instrument, Guid.NewGuid(), ResourcesToAcquireEnum.HadsHW);
                try
                {
                    PhysicsServer.ClientHandler prepared = new PhysicsServer.ClientHandler();
                    // SequencePrepared is raised once for the whole sequence.
                    PhysicsServer.Register(instrument.Server.GetAlgorithm("ListSequence"), "AddSequencePreparedEventHandler", prepared, Guid.NewGuid());
                    PhysicsServer.ClientHandler consumed = new PhysicsServer.ClientHandler();
                    ListSequenceParameters parameters = Sequence(handle);
                    parameters.DataMarshallingObject = new DataMarshallingObject();
                    parameters.DataMarshallingObject.DataConsumed += consumed.Receive;
                    double[][] buffers = { new double[2000], new double[2000] };
                    for (int i = 0; i < buffers.Length; i++)
                    {
                        // Each buffer is tied to a step by using that step's AcquisitionId as its
                        // CaptureID. DataLength 1000 asks for 1000 points, which fill the 2000
                        // doubles at two per point.
                        parameters.DataMarshallingObject.ClientBuffers.Add(new ClientSideBuffer
                        {
                            ClientBuffer = buffers[i], CaptureID = parameters.ListSequenceAcquisitionInfo[i].AcquisitionId, Channel = (int)CapFlags.Operational, DataLength = 1000
                        });
                    }

                    Assert.Empty(instrument.Serve<CompleteEventArgs>("ListSequence", parameters).ResultInformation);

                    Assert.All(buffers, buffer => Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(buffer, 1000), 1));
                    // A single DataConsumed event reports LatestAcqAvailable as 1, the index of
                    // the second step.
                    Assert.Equal(1, ((DataConsumedEventArgs)Assert.Single(consumed.AllReceived)).LatestAcqAvailable);
                    Assert.Single(prepared.AllReceived);
                }
                finally
                {
                    Acquisition.Release(instrument, handle);
                }
            }
        }

        [Fact]
        public void AStepWithoutAccumulationsAndANormalStepFasterThanItsAccumulationsPreviewAgainWithoutError()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                ListSequenceParameters parameters = Sequence(Guid.Empty);
                // Step 0 now has no accumulation entries at all, in addition to its count of 0.
                parameters.ListSequenceAcquisitionInfo[0].PowerAccumulationInfo = new PowerAccumulationInfo[0];
                // 150 MHz and 20 MHz pass the 160 MHz limit: every accumulation takes the step's rate
                ListSequenceAcquisitionInfo fast = parameters.ListSequenceAcquisitionInfo[1];
                // Step 1 becomes a normal step of 1e-4 s, shorter than the 1 ms start of its
                // second window.
                fast.CaptureType = CaptureType.Normal;
                fast.IFBW = 150e6;
                fast.AcquisitionTime = 1e-4;
                Array.ForEach(fast.PowerAccumulationInfo, p => p.IFBW = 20e6);

                // The same parameters are previewed twice, so the second preview shows that the
                // first leaves nothing behind that makes it fail.
                instrument.Server.Preview("ListSequence", parameters);
                CompleteEventArgs again = (CompleteEventArgs)instrument.Server.Preview("ListSequence", parameters);

                Assert.Empty(again.ResultInformation);
                // Both accumulations report the step's 150e6 Hz rather than their own 20e6 Hz.
                Assert.Equal(new[] { 150e6, 150e6 }, again.Acquisitions[1].ActualPwrAccIFBW);
            }
        }

        [Fact]
        public void APreviewPredictsTheStepsAndASequenceWithoutLockIsRefused()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Guid.Empty serves as the handle. The preview still succeeds because it takes no
                // lock.
                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("ListSequence", Sequence(Guid.Empty));
                Assert.Empty(preview.ResultInformation);
                Assert.Equal(1e6, preview.Acquisitions[0].ActualIFBW, 3);
                Assert.Equal(8e-7, preview.Acquisitions[1].SampleInterval, 12);
                // Each window's 0.5 ms time comes back unchanged.
                Assert.Equal(new[] { 5e-4, 5e-4 }, preview.Acquisitions[1].ActualPwrAccTime);

                // Served with Guid.Empty, the sequence is refused and Acquisitions stays null.
                CompleteEventArgs refused = instrument.Serve<CompleteEventArgs>("ListSequence", Sequence(Guid.Empty));
                Assert.EndsWith("Deep capture resource must be locked before making a DeepCapture measurement", refused.ResultInformation[0].OptionalText);
                Assert.Null(refused.Acquisitions);
            }
        }
    }
}
