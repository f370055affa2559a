/*
 * Exercises the ExternalAmpCorSetup request on a simulated instrument through a Serve helper that
 * fills ExternalAmpCorSetupParameters from a request mode and optional table fields. Each step's
 * assertions read the table list from the AmpCorInfos of the reply to that call, so the tests
 * follow the stored state one reply at a time. Tables are keyed by owner GUID and ID, and each
 * test ends with a Reset for every owner it used.
 */
using System;
using System.Linq;
using Agilent.SAPhysics.ExternalAmpCorSetup;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class ExternalAmpCorSetupTests
    {
        /// <summary>
        /// The owner for every call here that passes none. A Reset under it clears only this
        /// owner's tables, as the second test shows.
        /// </summary>
        private static readonly Guid Owner = Guid.NewGuid();

        /// <summary>
        /// Optional arguments left null go into the parameters as null, so Reset and Remove calls
        /// send no description or points.
        /// </summary>
        private static CompleteEventArgs Serve(Instrument instrument, ExtAmpCorRequestMode mode, string id = null,
            string description = null, double[] frequency = null, double[] amplitude = null, Guid? owner = null)
        {
            return instrument.Serve<CompleteEventArgs>("ExternalAmpCorSetup", new ExternalAmpCorSetupParameters
            {
                RequestMode = mode,
                GUID = owner ?? Owner,
                ID = id,
                Description = description,
                Frequency = frequency,
                Amplitude = amplitude
            });
        }

        [Fact]
        public void EveryModeChangesTheTableList()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Serve(instrument, ExtAmpCorRequestMode.Add, "cable", "Cable", new[] { 1e9, 2e9 }, new[] { 1.0, 2.0 });
                // The second table is added with descending frequencies. The reply lists tables in
                // the order they were added and sorts this table's points by frequency, keeping
                // each amplitude with its frequency: (3e9, -20) and (1e9, -21) come back as (1e9,
                // -21) and (3e9, -20).
                AmpCorInfo[] tables = Serve(instrument, ExtAmpCorRequestMode.Add, "amp", "Amplifier", new[] { 3e9, 1e9 }, new[] { -20.0, -21.0 }).AmpCorInfos;
                Assert.Equal(new[] { "cable", "amp" }, tables.Select(t => t.ID));
                Assert.Equal(new[] { 1e9, 3e9 }, tables[1].Frequency);
                Assert.Equal(new[] { -21.0, -20.0 }, tables[1].Amplitude);

                // ModifyFreqAmpdB replaces the whole point list, so two points become one. The
                // description passed as null leaves "Cable" unchanged.
                AmpCorInfo cable = Serve(instrument, ExtAmpCorRequestMode.ModifyFreqAmpdB, "cable", null, new[] { 5e9 }, new[] { 4.0 }).AmpCorInfos[0];
                Assert.Equal(new[] { 5e9 }, cable.Frequency);
                Assert.Equal(new[] { 4.0 }, cable.Amplitude);
                Assert.Equal("Cable", cable.Description);

                // ModifyDescription with no arrays keeps the single point set by the previous
                // call.
                cable = Serve(instrument, ExtAmpCorRequestMode.ModifyDescription, "cable", "Long cable").AmpCorInfos[0];
                Assert.Equal("Long cable", cable.Description);
                Assert.Equal(new[] { 4.0 }, cable.Amplitude);

                Assert.Equal(new[] { "amp" }, Serve(instrument, ExtAmpCorRequestMode.Remove, "cable").AmpCorInfos.Select(t => t.ID));
                // Reset removes every table of this owner and reports no information.
                CompleteEventArgs reset = Serve(instrument, ExtAmpCorRequestMode.Reset);
                Assert.Empty(reset.ResultInformation);
                Assert.Empty(reset.AmpCorInfos);
            }
        }

        [Fact]
        public void TablesBelongToTheirOwnerAndAnUnknownTableIsAnError()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Guid other = Guid.NewGuid();
                // The finally block resets both owners, so a failing assertion still leaves no
                // tables behind.
                try
                {
                    Serve(instrument, ExtAmpCorRequestMode.Add, "cable", "Other's cable", new[] { 1e9 }, new[] { 1.0 }, other);
                    // The same ID under a different owner makes a second table rather than a
                    // clash, so the list then holds two entries.
                    Serve(instrument, ExtAmpCorRequestMode.Add, "cable", "Cable", new[] { 1e9 }, new[] { 2.0 });

                    // Removing an ID this owner does not have gives one information entry and
                    // leaves both tables, hence the count of 2.
                    CompleteEventArgs result = Serve(instrument, ExtAmpCorRequestMode.Remove, "amp");
                    Assert.Contains("No amplitude correction table amp of this owner", Assert.Single(result.ResultInformation).OptionalText);
                    Assert.Equal(2, result.AmpCorInfos.Length);

                    AmpCorInfo left = Assert.Single(Serve(instrument, ExtAmpCorRequestMode.Reset).AmpCorInfos);
                    Assert.Equal(other, left.Owner);
                    Assert.Equal("Other's cable", left.Description);
                }
                finally
                {
                    Serve(instrument, ExtAmpCorRequestMode.Reset, owner: other);
                    Serve(instrument, ExtAmpCorRequestMode.Reset);
                }
            }
        }

        [Fact]
        public void PreviewSettingsIsNotSupported()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Preview is sent through Server.Preview rather than Serve. It answers with one
                // information entry, and the Reset afterwards shows that the previewed Add stored
                // no table.
                CompleteEventArgs preview = (CompleteEventArgs)instrument.Server.Preview("ExternalAmpCorSetup",
                    new ExternalAmpCorSetupParameters { RequestMode = ExtAmpCorRequestMode.Add, GUID = Owner, ID = "cable" });

                Assert.Contains("PreviewSettings is not supported in ExternalAmpCorSetup request", Assert.Single(preview.ResultInformation).OptionalText);
                Assert.Empty(Serve(instrument, ExtAmpCorRequestMode.Reset).AmpCorInfos);
            }
        }
    }
}
