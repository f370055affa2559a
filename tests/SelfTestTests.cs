/*
 * Runs the FEC and RFIO self tests on a simulated instrument and checks their pass/fail results
 * and the limit-check rows they write to result files. RunFEC and RunRFIO delete the current
 * result file first, serve the test and then read the file, so what they return belongs to that
 * run only. Checks cuts one named section out of a log and keeps its four-field rows ending in
 * Pass or Fail. AssertMeasures checks one such row against a level with limits 13.5 dB either
 * side. Fault and abort cases use the simulated source's RfOutputFault flag and its swappable
 * trigger hook.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Simulation;
using Agilent.SAPhysics.FECSelfTest;
using Agilent.SAPhysics.RFIOSelfTest;
using Xunit;
using FECResult = Agilent.SAPhysics.FECSelfTest.CompleteEventArgs;
using RFIOResult = Agilent.SAPhysics.RFIOSelfTest.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class SelfTestTests
    {
        /// <summary>The FEC test's current result file where its code puts it on the simulated model: beside the assembly.</summary>
        private static string FECResultFile(Instrument instrument)
        {
            // CodeBase is a URI, so it is turned into a local path before its directory is taken.
            string folder = Path.GetDirectoryName(new Uri(typeof(FECSelfTestUtils).Assembly.CodeBase).LocalPath);
            return Path.Combine(folder, "_FECSelfTestCurrentResult_" + ((PimObject)instrument.Hardware.GetReceiver()).SerialNumber + ".txt");
        }

        /// <summary>The RFIO test's current result file, named as its code names it.</summary>
        private static string RFIOResultFile => Directory.GetCurrentDirectory() + @"\RFIOSelfTestCurrentResult.txt";

        /// <summary>Runs the FEC self test; returns the result and its limit check lines of this run.</summary>
        private static FECResult RunFEC(Instrument instrument, out string[][] checks)
        {
            // Deleting first means the read below can only succeed if this run wrote the file. If
            // it did not, ReadAllText throws.
            File.Delete(FECResultFile(instrument));
            FECResult result = instrument.Serve<FECResult>("FECSelfTest", new FECSelfTestParameters());
            checks = Checks(File.ReadAllText(FECResultFile(instrument)), "ListSequenceTest");
            return result;
        }

        /// <summary>Runs the RFIO self test; returns the result and its current result file ("" when it wrote none).</summary>
        private static RFIOResult RunRFIO(Instrument instrument, RFIOSelfTestType testType, out string log)
        {
            File.Delete(RFIOResultFile);
            RFIOResult result = instrument.Serve<RFIOResult>("RFIOSelfTest", new RFIOSelfTestParameters { TestType = testType });
            // An unknown test type writes no file, so a missing file is turned into "" instead of
            // throwing.
            log = File.Exists(RFIOResultFile) ? File.ReadAllText(RFIOResultFile) : "";
            return result;
        }

        /// <summary>The limit checks of a section of a log, each as name, measured value, limits and Pass or Fail.</summary>
        private static string[][] Checks(string log, string section)
        {
            // Index [1] takes the text after the first "Test for <section>:" marker and throws if
            // the section is absent. The text is cut at the first '_' to end the section. Rows are
            // kept only if they have four comma fields and a four-letter last field (Pass or
            // Fail), which drops headers and blank lines.
            return log.Split(new[] { "Test for " + section + ":" }, StringSplitOptions.None)[1].Split('_')[0]
                .Split('\n').Select(l => l.Split(',').Select(f => f.Trim()).ToArray()).Where(f => f.Length == 4 && f[3].Length == 4).ToArray();
        }

        private static void AssertMeasures(string[] check, double level, string result)
        {
            // A precision of 0 compares the measured value after rounding to whole decibels.
            Assert.Equal(level, double.Parse(check[1]), 0);
            // Worked example: for a level of -20, the limit field must read "-33.5 - -6.5".
            Assert.Equal(string.Format("{0:0.0} - {1:0.0}", level - 13.5, level + 13.5), check[2]);
            Assert.Equal(result, check[3]);
        }

        [Fact]
        public void FECSelfTestRunsTheModulesSelfTestsAndMeasuresEachSourceLevelThroughTheLoopback()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // The modules' own self-test log is deleted first, so its contents below come only
                // from this run.
                string moduleLog = SimulatedModule.GetSelfTestLogFileName("FECSelfTest_" + instrument.Hardware.HardwareConfigurationGroup);
                File.Delete(moduleLog);
                string[][] checks;

                FECResult result = RunFEC(instrument, out checks);

                Assert.False(result.IsTestFail);
                Assert.Empty(result.ResultInformation);
                string modules = File.ReadAllText(moduleLog);
                Assert.Contains(((PimObject)instrument.Hardware.GetSource()).SerialNumber + ": open", modules);
                Assert.Contains(((PimObject)instrument.Hardware.GetReceiver()).SerialNumber + ": open", modules);
                Assert.DoesNotContain("Fail", modules);
                // Each check name carries its source level after the ':'.
                Assert.Equal(new[] { "-30.0", "-40.0", "-30.0" }, checks.Select(c => c[0].Split(':')[1]));
                Assert.Equal(new[] { -30.0, -40.0, -30.0 }, checks.Select(c => Math.Round(double.Parse(c[1]))));
                // The FEC limits are 15 dB either side of -30, unlike the 13.5 dB that
                // AssertMeasures checks for RFIO.
                Assert.Equal("-45.0 - -15.0", checks[0][2]);
                Assert.All(checks, c => Assert.Equal("Pass", c[3]));
            }
        }

        [Fact]
        public void FECSelfTestFailsEachLevelWithTheSourceRfOff()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                ((PimVirtualSource)instrument.Hardware.GetSource()).RfOutputFault = true;
                string[][] checks;

                FECResult result = RunFEC(instrument, out checks);

                Assert.True(result.IsTestFail);
                Assert.Equal(3, checks.Length);
                Assert.All(checks, c => Assert.Equal("Fail", c[3]));
            }
        }

        [Fact]
        public void ASelfTestAbortedInItsListSequenceReleasesItsResourceLockForTheNextRun()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // The original trigger hook is kept so the replacement can chain to it and the
                // finally block can restore it.
                Action trigger = SimulatedInstrument.SourceTriggerIn;
                string log;
                string[][] checks;
                try
                {
                    // Every source trigger now aborts all requests before triggering, so both self
                    // tests are stopped inside their list sequence.
                    SimulatedInstrument.SourceTriggerIn = () => { instrument.Server.AbortParameter(null); trigger(); };
                    Assert.True(RunRFIO(instrument, RFIOSelfTestType.ListSequence, out log).IsTestFail);
                    Assert.True(RunFEC(instrument, out checks).IsTestFail);
                }
                finally
                {
                    SimulatedInstrument.SourceTriggerIn = trigger;
                }

                // Both tests pass again after the aborted runs, which can only happen if those
                // runs released their resource lock.
                Assert.False(RunRFIO(instrument, RFIOSelfTestType.ListSequence, out log).IsTestFail);
                Assert.False(RunFEC(instrument, out checks).IsTestFail);
            }
        }

        [Fact]
        public void RFIOSelfTestWritesTheSectionOfEachTestTypeAndPassesOnTheLoopback()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                string log;
                foreach (RFIOSelfTestType testType in new[] { RFIOSelfTestType.FPGAVersion, RFIOSelfTestType.PowerLevel })
                {
                    Assert.False(RunRFIO(instrument, testType, out log).IsTestFail);
                    // A single test type writes exactly one "Test for" section.
                    Assert.Single(log.Split(new[] { "Test for " }, StringSplitOptions.None).Skip(1));
                    // These two sections contain no Pass/Fail rows.
                    Assert.Empty(Checks(log, testType == RFIOSelfTestType.PowerLevel ? "PowerLevelTest" : "FpgaVersionTest"));
                }

                Assert.False(RunRFIO(instrument, RFIOSelfTestType.Loopback, out log).IsTestFail);
                string[][] loopback = Checks(log, "LoopbackTest");
                // The loopback writes 50 rows: the first 25 measure at -20 and the rest at -51.
                Assert.Equal(50, loopback.Length);
                Assert.All(loopback.Take(25), c => AssertMeasures(c, -20, "Pass"));
                Assert.All(loopback.Skip(25), c => AssertMeasures(c, -51, "Pass"));
                // The first row's name has three '/'-separated parts, and the trailing '/' leaves
                // an empty last part.
                Assert.Equal(new[] { "-20", "380", "" }, loopback[0][0].Split('/'));

                Assert.False(RunRFIO(instrument, RFIOSelfTestType.ListSequence, out log).IsTestFail);
                string[][] listSequence = Checks(log, "ListSequenceTest");
                // Substring(4) drops the first four characters of the name, and the number up to
                // the first space is the frequency. Four distinct frequencies are expected.
                Assert.Equal(new[] { 893e6, 1987.6e6, 2450e6, 5810e6 }, listSequence.Select(c => double.Parse(c[0].Substring(4).Split(' ')[0])).Distinct());
                // In list-sequence rows, the expected level is read from the name after its ':'.
                Assert.All(listSequence, c => AssertMeasures(c, double.Parse(c[0].Split(':')[1]), "Pass"));

                Assert.False(RunRFIO(instrument, RFIOSelfTestType.All, out log).IsTestFail);
                Assert.Equal(new[] { "FpgaVersionTest:", "PowerLevelTest:", "LoopbackTest:", "ListSequenceTest:" },
                    log.Split(new[] { "Test for " }, StringSplitOptions.None).Skip(1).Select(s => s.Split('\n')[0]));
                // Worked example: 50 loopback rows plus 12 list-sequence rows give 62 in the
                // combined run.
                Assert.Equal(62, Checks(log, "LoopbackTest").Length + Checks(log, "ListSequenceTest").Length);
            }
        }

        [Fact]
        public void RFIOSelfTestFailsItsChecksWithTheSourceRfOffAndAnUnknownTestType()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                ((PimVirtualSource)instrument.Hardware.GetSource()).RfOutputFault = true;
                string log;

                Assert.True(RunRFIO(instrument, RFIOSelfTestType.Loopback, out log).IsTestFail);
                Assert.All(Checks(log, "LoopbackTest"), c => Assert.Equal("Fail", c[3]));
                Assert.True(RunRFIO(instrument, RFIOSelfTestType.ListSequence, out log).IsTestFail);
                // With the RF output faulted, all 12 list-sequence rows fail.
                Assert.Equal(12, Checks(log, "ListSequenceTest").Count(c => c[3] == "Fail"));

                // The value 99 names no test type; the run fails and writes no result file.
                RFIOResult unknown = RunRFIO(instrument, (RFIOSelfTestType)99, out log);
                Assert.True(unknown.IsTestFail);
                Assert.Equal("", log);
            }
        }
    }
}
