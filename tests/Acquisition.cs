/*
 * Helpers the acquisition tests share. They switch on the simulated source's tone and build
 * front-end and I/Q acquisition settings aimed at that tone. They turn interleaved I/Q samples
 * into a power in dBm, and they take and give back resource locks through the ResourceLock
 * algorithm.
 */
using System;
using System.Collections.Generic;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.ResourceLock;
using Xunit;
using LockResult = Agilent.SAPhysics.ResourceLock.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    /// <summary>What the acquisition tests share: the source's tone, the measured power and the resource locks.</summary>
    internal static class Acquisition
    {
        /// <summary>The source's 1 GHz tone at -10 dBm reaches the receiver at -28 dBm.</summary>
        public const double TonePower = -28.0;

        /// <summary>
        /// The cast requires the instrument's source to be a PimVirtualSource; any other source
        /// throws InvalidCastException.
        /// </summary>
        public static void SourceOn(Instrument instrument)
        {
            ((PimVirtualSource)instrument.Hardware.GetSource()).SetOutput(1e9, -10.0, true);
        }

        public static ModularFrontEndSetup FrontEnd()
        {
            ModularFrontEndSetup frontEnd = new ModularFrontEndSetup();
            // Auto ranging with the nominal power set to the tone's expected level, so the range
            // suits the tone from SourceOn.
            frontEnd.SetRangingMode(PowerRangingMode.AutoMode);
            frontEnd.SetNominalPower(TonePower);
            return frontEnd;
        }

        public static IQPairsParameters IQ(int points)
        {
            // Centred on the 1 GHz tone with a 1 MHz IF bandwidth; points is passed as the
            // acquisition's point count.
            return new IQPairsParameters { CenterFrequency = 1e9, IFBW = 1e6, AcquisitionPoints = points, FrontEndSetup = FrontEnd() };
        }

        /// <summary>Mean power of interleaved I/Q pairs, in dBm.</summary>
        public static double PowerDbm(IList<double> iq, long pairs)
        {
            // Sums I² + Q² over the first pairs pairs, so iq must hold at least 2 × pairs values
            // laid out I, Q, I, Q. Example: one pair with I = 0.1 and Q = 0 gives sum 0.01, times
            // 10 is 0.1, so -10 dBm. Zero pairs gives 0/0, which is NaN.
            double sum = 0.0;
            for (int k = 0; k < 2 * pairs; k++)
            {
                sum += iq[k] * iq[k];
            }
            return 10.0 * Math.Log10(sum / pairs * 10.0);
        }

        /// <summary>Locks resources for a client that answers polling under its guid; returns the handle.</summary>
        public static Guid Lock(Instrument instrument, Guid client, params ResourcesToAcquireEnum[] resources)
        {
            // Registers a polling handler under the client's guid on the ResourceLock algorithm
            // before acquiring.
            PhysicsServer.Register(instrument.Server.GetAlgorithm("ResourceLock"), "AddPollingEventHandler", new PhysicsServer.ClientHandler(), client);
            LockResult result = AcquireResource(instrument, client, resources);
            // Fails the test unless the lock was granted, so callers get a handle only for a
            // successful lock.
            Assert.True(result.SuccessfulAcquire);
            return result.ResourcesAcquiredHandle;
        }

        public static LockResult AcquireResource(Instrument instrument, Guid client, params ResourcesToAcquireEnum[] resources)
        {
            return instrument.Serve<LockResult>("ResourceLock",
                new ResourceLockParameters { Guid = client, AcquireResource = true, ResourcesToAcquire = new List<ResourcesToAcquireEnum>(resources) });
        }

        /// <summary>
        /// Releases by the handle Lock returned, not by the client guid; the result is returned
        /// unchecked, for the caller to assert.
        /// </summary>
        public static LockResult Release(Instrument instrument, Guid handle)
        {
            return instrument.Serve<LockResult>("ResourceLock",
                new ResourceLockParameters { ReleaseResource = true, ResourcesToRelease = new List<Guid> { handle } });
        }
    }
}
