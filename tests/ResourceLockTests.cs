using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Agilent.Physics;
using Agilent.SAPhysics.ResourceLock;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class ResourceLockTests
    {
        [Fact]
        public void AResourceGoesToTheNextClientOnlyWhenItsOwnerIsGone()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                IPhysicsAlgorithm resourceLock = instrument.Server.GetAlgorithm("ResourceLock");
                Guid first = Guid.NewGuid();
                Guid second = Guid.NewGuid();
                PhysicsServer.ClientHandler firstPolling = new PhysicsServer.ClientHandler();
                // Acquiring needs a polling handler, as the second test shows. The first client's
                // delegate is kept so it can be unregistered later.
                Delegate firstHandler = PhysicsServer.Register(resourceLock, "AddPollingEventHandler", firstPolling, first);
                PhysicsServer.Register(resourceLock, "AddPollingEventHandler", new PhysicsServer.ClientHandler(), second);

                CompleteEventArgs acquired = Acquisition.AcquireResource(instrument, first, ResourcesToAcquireEnum.HadsHW);
                Assert.True(acquired.SuccessfulAcquire);
                Assert.NotEqual(Guid.Empty, acquired.ResourcesAcquiredHandle);

                // The refusal lists every requested resource, even ListSequence, which nobody
                // holds. The owner is polled once to see whether it is still there.
                CompleteEventArgs refused = Acquisition.AcquireResource(instrument, second, ResourcesToAcquireEnum.HadsHW, ResourcesToAcquireEnum.ListSequence);
                Assert.False(refused.SuccessfulAcquire);
                Assert.Equal(Guid.Empty, refused.ResourcesAcquiredHandle);
                Assert.Equal(new List<ResourcesToAcquireEnum> { ResourcesToAcquireEnum.HadsHW, ResourcesToAcquireEnum.ListSequence }, refused.FailedToAcquire);
                Assert.Single(firstPolling.AllReceived);

                // Once the owner's polling handler is gone, the owner counts as gone and its
                // resource can pass to the next client.
                PhysicsServer.Unregister(resourceLock, "RemovePollingEventHandler", firstHandler, first);
                CompleteEventArgs taken = Acquisition.AcquireResource(instrument, second, ResourcesToAcquireEnum.HadsHW);
                Assert.True(taken.SuccessfulAcquire);

                // The first handle went stale at the takeover, so releasing it fails and is
                // reported back.
                CompleteEventArgs staleRelease = Acquisition.Release(instrument, acquired.ResourcesAcquiredHandle);
                Assert.False(staleRelease.SuccessfulRelease);
                Assert.Equal<Guid>(new[] { acquired.ResourcesAcquiredHandle }, staleRelease.FailedToRelease);

                CompleteEventArgs released = Acquisition.Release(instrument, taken.ResourcesAcquiredHandle);
                Assert.True(released.SuccessfulRelease);
                KeyValuePair<List<ResourcesToAcquireEnum>, Guid> releasedResources = Assert.Single(released.ResourcesReleased);
                Assert.Equal(new List<ResourcesToAcquireEnum> { ResourcesToAcquireEnum.HadsHW }, releasedResources.Key);
                Assert.False(HADS.ResourceManager.Instance.IsResourceLockedByThisHandle(ResourcesToAcquireEnum.HadsHW, taken.ResourcesAcquiredHandle));
            }
        }

        [Fact]
        public void AnAcquireWithoutPollingHandlerOrTogetherWithAReleaseIsRefused()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // This client has no polling handler registered, so it is refused.
                CompleteEventArgs unpolled = Acquisition.AcquireResource(instrument, Guid.NewGuid(), ResourcesToAcquireEnum.HadsHW);
                Assert.False(unpolled.SuccessfulAcquire);
                Assert.Equal(new List<ResourcesToAcquireEnum> { ResourcesToAcquireEnum.HadsHW }, unpolled.FailedToAcquire);

                // Acquire and release in one request is an error.
                CompleteEventArgs both = instrument.Serve<CompleteEventArgs>("ResourceLock", new ResourceLockParameters
                {
                    AcquireResource = true, ReleaseResource = true,
                    ResourcesToAcquire = new List<ResourcesToAcquireEnum> { ResourcesToAcquireEnum.HadsHW }, ResourcesToRelease = new List<Guid> { Guid.NewGuid() }
                });
                Assert.EndsWith("You must setup the request to either acquire or release a resource.", Assert.Single(both.ResultInformation).OptionalText);
                Assert.False(both.SuccessfulAcquire);
            }
        }

        [Fact]
        public void TwoClientsTakingTheResourceOfAnOwnerThatGoesAwayDoNotBothGetIt()
        {
            // This test works on the resource manager singleton directly, with its own client
            // table.
            HADS.ResourceManager manager = HADS.ResourceManager.Instance;
            List<ResourcesToAcquireEnum> resource = new List<ResourcesToAcquireEnum> { ResourcesToAcquireEnum.DigitizerWidebandIF };
            Guid owner = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
            Hashtable clients = new Hashtable { { new PollingEventHandler((sender, args) => { }), first }, { new PollingEventHandler((sender, args) => { }), second } };
            Task<Guid> secondAcquire = null;
            PollingEventHandler ownerPolling = null;
            ownerPolling = (sender, args) =>
            {
                // the owner goes away while it is polled, and the second client asks for the resource meanwhile
                clients.Remove(ownerPolling);
                // secondAcquire is only set here. The wait at the end therefore also proves the
                // owner was polled during the first client's acquire.
                secondAcquire = Task.Run(() => manager.AcquireResource(resource, clients, second));
                // This holds the owner's poll for up to 500 ms so the second acquire can race in
                // while the first is still inside its acquire.
                secondAcquire.Wait(500);
            };
            clients.Add(ownerPolling, owner);
            Assert.NotEqual(Guid.Empty, manager.AcquireResource(resource, clients, owner));

            Guid firstHandle = manager.AcquireResource(resource, clients, first);
            Assert.True(secondAcquire.Wait(5000));
            Assert.NotEqual(Guid.Empty, firstHandle);
            // Exactly one of the two racing clients gets the resource, and it is the one whose
            // acquire was in progress.
            Assert.Equal(Guid.Empty, secondAcquire.Result);
            // Released so the singleton does not keep DigitizerWidebandIF locked.
            Assert.True(manager.ReleaseResource(new List<Guid> { firstHandle }));
        }
    }
}
