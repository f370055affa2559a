/*
 * Checks the capture playback request against captures made by a list sequence on the simulated
 * instrument. Captures turns the source on, takes a ListSequence resource lock and serves a list
 * sequence under it, then returns the lock handle and the capture id of each step. Playback serves
 * one capture playback request under that same handle. The lock outlives the requests that use it,
 * so each test releases the handle in a finally block. Reads are checked in each format and into a
 * client buffer, finds by id, by name and with neither, and removal is shown to free receiver
 * capture memory.
 */
using System;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.DataMarshalling;
using Xunit;
using ListSequence = Agilent.SAPhysics.ListSequence;
using ResourcesToAcquireEnum = Agilent.SAPhysics.ResourceLock.ResourcesToAcquireEnum;

namespace SAHardwareControl.Tests
{
    public class CapturePlaybackTests
    {
        /// <summary>Runs the list sequence under a ListSequence lock; returns the lock's handle and the steps' capture ids.</summary>
        private static Guid[] Captures(Instrument instrument, out Guid handle)
        {
            Acquisition.SourceOn(instrument);
            handle = Acquisition.Lock(instrument, Guid.NewGuid(), ResourcesToAcquireEnum.ListSequence);
            ListSequence.ListSequenceParameters sequence = ListSequenceTests.Sequence(handle);
            instrument.Serve<ListSequence.CompleteEventArgs>("ListSequence", sequence);
            return sequence.ListSequenceAcquisitionInfo.Select(a => a.AcquisitionId).ToArray();
        }

        /// <summary>
        /// The channel is always the operational capture flag. Offset and length default to 0, and
        /// the FIND and REMOVE calls leave them that way.
        /// </summary>
        private static CompleteEventArgs Playback(Instrument instrument, OperationEnum operation, Guid capture, Guid handle,
            DataFormatEnum format = DataFormatEnum.DataDouble, long offset = 0, long length = 0)
        {
            return instrument.Serve<CompleteEventArgs>("CapturePlayback", new CapturePlaybackParameters
            {
                Operation = operation, CaptureID = capture, ResourceHandle = handle, DataFormat = format,
                Channel = (int)ListSequence.CapFlags.Operational, Offset = offset, Length = length
            });
        }

        [Fact]
        public void AReadReturnsThePairsOfACaptureAsDoublesFloatsOrIntoTheClientsBuffer()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Guid handle;
                Guid capture = Captures(instrument, out handle)[0];
                try
                {
                    // Reads 500 pairs starting at pair 100 of the first capture.
                    CompleteEventArgs doubles = Playback(instrument, OperationEnum.READ, capture, handle, DataFormatEnum.DataDouble, 100, 500);
                    Assert.True(doubles.SuccessfulOperation);
                    Assert.Equal(500, doubles.DataLength);
                    Assert.Equal(capture, Assert.Single(doubles.CapturesFound).CaptureID);
                    // The power of those 500 pairs must match the simulated tone power to one
                    // decimal place, so the read returns the measured signal.
                    Assert.Equal(Acquisition.TonePower, Acquisition.PowerDbm(doubles.Data, 500), 1);

                    CompleteEventArgs floats = Playback(instrument, OperationEnum.Read, capture, handle, DataFormatEnum.DataFloat, 100, 500);
                    Assert.Equal(500, floats.DataLength);
                    // 500 pairs are 1000 values. Each of the 1000 floats must equal its double
                    // from the first read narrowed to float, which shows both formats read the
                    // same window.
                    Assert.All(Enumerable.Range(0, 1000), k => Assert.Equal((float)doubles.Data[k], floats.DataFloat[k]));

                    float[] buffer = new float[1000];
                    DataMarshallingObject marshalling = new DataMarshallingObject();
                    // The client buffer entry carries the capture id, channel, offset and length
                    // itself. The FillBuffer request below therefore sets none of them and passes
                    // only the handle and the marshalling object.
                    marshalling.ClientBuffers.Add(new ClientSideBuffer
                    {
                        ClientBuffer = buffer, CaptureID = capture, Channel = (int)ListSequence.CapFlags.Operational, DataOffset = 100, DataLength = 500
                    });
                    CompleteEventArgs client = instrument.Serve<CompleteEventArgs>("CapturePlayback", new CapturePlaybackParameters
                    {
                        Operation = OperationEnum.FillBuffer, DataFormat = DataFormatEnum.DataClient, ResourceHandle = handle, DataMarshallingObject = marshalling
                    });
                    Assert.True(client.SuccessfulOperation);
                    // The buffer filled by the instrument must hold exactly the 1000 values the
                    // float read returned.
                    Assert.Equal(floats.DataFloat.Take(1000), buffer);
                }
                finally
                {
                    Acquisition.Release(instrument, handle);
                }
            }
        }

        [Fact]
        public void CapturesAreFoundByIdNameOrAllAndRemovedWithTheirMemory()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Guid handle;
                Guid[] captures = Captures(instrument, out handle);
                try
                {
                    Assert.Equal(captures[0], Assert.Single(Playback(instrument, OperationEnum.FIND, captures[0], handle).CapturesFound).CaptureID);
                    // A find by name uses the form ListSeq(<capture id>) and is served without a
                    // resource handle.
                    CompleteEventArgs byName = instrument.Serve<CompleteEventArgs>("CapturePlayback",
                        new CapturePlaybackParameters { Operation = OperationEnum.FIND, CaptureName = "ListSeq(" + captures[1] + ")" });
                    Assert.Equal(captures[1], Assert.Single(byName.CapturesFound).CaptureID);
                    // With neither id nor name, FIND lists captures. Assert.Subset requires every
                    // id it returns to be one of this run's captures.
                    CompleteEventArgs all = instrument.Serve<CompleteEventArgs>("CapturePlayback", new CapturePlaybackParameters { Operation = OperationEnum.FIND });
                    Assert.Subset(all.CapturesFound.Select(c => c.CaptureID).ToHashSet(), captures.ToHashSet());

                    // Offset 1200 plus length 100 reaches pair 1300, past the end of the capture,
                    // so the read fails with a single result entry naming the bounds error.
                    CompleteEventArgs pastEnd = Playback(instrument, OperationEnum.READ, captures[0], handle, DataFormatEnum.DataDouble, 1200, 100);
                    Assert.False(pastEnd.SuccessfulOperation);
                    Assert.EndsWith("Requested (offset + length) is outside the bounds of the capture", Assert.Single(pastEnd.ResultInformation).OptionalText);

                    PimVirtualRx receiver = (PimVirtualRx)instrument.Hardware.GetReceiver();
                    // The count of capture samples in use is read before removal so the drop can
                    // be measured.
                    ulong used = receiver.UsedCaptureSamples;
                    Assert.True(Playback(instrument, OperationEnum.REMOVE, captures[0], handle).SuccessfulOperation);
                    // REMOVE must free the capture's memory: the used count falls by exactly 1251.
                    Assert.Equal(used - 1251, receiver.UsedCaptureSamples);

                    // After removal the same id is no longer found, even for a read well inside
                    // the old bounds.
                    CompleteEventArgs removed = Playback(instrument, OperationEnum.READ, captures[0], handle, DataFormatEnum.DataDouble, 0, 100);
                    Assert.False(removed.SuccessfulOperation);
                    Assert.EndsWith("Specified capture was not found", Assert.Single(removed.ResultInformation).OptionalText);
                }
                finally
                {
                    Acquisition.Release(instrument, handle);
                }
            }
        }
    }
}
