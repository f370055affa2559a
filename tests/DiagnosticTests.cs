/*
 * Drives the diagnostic requests of the simulated instrument: assembly update, alignment data,
 * analog debug and latch access. Small helpers build each request's parameters and serve it, and
 * Error pulls the text of a single failing result entry. Each test checks good calls first and
 * then failures, whose messages are matched by their ending. Within a test, calls depend on
 * earlier ones: values are written before they are read back, and a file is deleted before it is
 * reported missing.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.SAPhysics.AlignmentData;
using Agilent.SAPhysics.AnalogDebug;
using Agilent.SAPhysics.AssemblyUpdate;
using Agilent.SAPhysics.LatchAccess;
using Xunit;
using Alignment = Agilent.SAPhysics.AlignmentData.CompleteEventArgs;
using Debug = Agilent.SAPhysics.AnalogDebug.CompleteEventArgs;
using Update = Agilent.SAPhysics.AssemblyUpdate.CompleteEventArgs;
using Latches = Agilent.SAPhysics.LatchAccess.CompleteEventArgs;

namespace SAHardwareControl.Tests
{
    public class DiagnosticTests
    {
        /// <summary>
        /// Fails unless the result holds exactly one entry, then returns that entry's text.
        /// </summary>
        private static string Error(PhysicsResultEventArgs result)
        {
            return Assert.Single(result.ResultInformation).OptionalText;
        }

        private static Update AssemblyUpdate(Instrument instrument, Agilent.SAPhysics.AssemblyUpdate.CommandEnum command, string file = null, TargetAssembly target = null)
        {
            return instrument.Serve<Update>("AssemblyUpdate", new AssemblyUpdateParameters { Command = command, DataFileName = file, TargetLocation = target });
        }

        [Fact]
        public void AssemblyUpdateFindsEveryFpgaAndHandsTheFileToItsModule()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // FIND lists the FPGA targets in a fixed order: two receiver, two source and one
                // MpaProxy, each with a hardware id and revision in the form shown.
                TargetAssembly[] targets = AssemblyUpdate(instrument, Agilent.SAPhysics.AssemblyUpdate.CommandEnum.FIND).TargetAssemblies.Cast<TargetAssembly>().ToArray();
                Assert.Equal(new[] { "60.A.01", "61.A.01", "70.A.01", "71.A.01", "98.A.01" }, targets.Select(t => t.TargetHardwareIdRev));
                Assert.Equal(new object[] { HwDeploymentType.Receiver, HwDeploymentType.Receiver, HwDeploymentType.Source, HwDeploymentType.Source, HwDeploymentType.MpaProxy },
                    targets.Select(t => t.TargetHw));
                Assert.Equal("01.02.03.00", targets[1].TargetRevision);
                Assert.Equal("01.02.00.03", targets[4].TargetRevision);
                Assert.Equal("Source Digital Board", targets[3].TargetDescription);

                string file = Path.GetTempFileName();
                try
                {
                    // The target's id before the first dot, 71 for the fourth target, is the key
                    // under which the simulated source records the programmed file.
                    Update update = AssemblyUpdate(instrument, Agilent.SAPhysics.AssemblyUpdate.CommandEnum.UPDATE, file, targets[3]);
                    Assert.Empty(update.ResultInformation);
                    Assert.Equal(file, ((SimulatedModule)instrument.Hardware.GetSource()).ProgrammedFpgaFiles["71"]);
                    // The MpaProxy target accepts the same file.
                    Assert.Empty(AssemblyUpdate(instrument, Agilent.SAPhysics.AssemblyUpdate.CommandEnum.UPDATE, file, targets[4]).ResultInformation);
                }
                finally
                {
                    File.Delete(file);
                }

                // An empty path is refused before any file is checked.
                Assert.EndsWith("No file pathname specified", Error(AssemblyUpdate(instrument, Agilent.SAPhysics.AssemblyUpdate.CommandEnum.UPDATE, "", targets[0])));
                // The file was deleted in the finally block above, so the same path now fails as
                // missing.
                Assert.EndsWith("File not found: " + file, Error(AssemblyUpdate(instrument, Agilent.SAPhysics.AssemblyUpdate.CommandEnum.UPDATE, file, targets[0])));
            }
        }

        /// <summary>
        /// Every call targets the PowerAmp family member. A single value goes through Index and
        /// InputData, and a range goes through IndexExpression and InputDataArr.
        /// </summary>
        private static Alignment CalData(Instrument instrument, CommandType command, int file, int index = 0, double value = 0, string range = null, double[] values = null)
        {
            return instrument.Serve<Alignment>("AlignmentData", new AlignmentDataParameters
            {
                FamilyMember = ProductFamilyMember.PowerAmp, Command = command, FileNumber = file, Index = index,
                InputData = value, IndexExpression = range, InputDataArr = values
            });
        }

        [Fact]
        public void AlignmentDataWritesAndReadsTheCalFilesOfReceiverSourceAndAdapter()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Each of the three file numbers goes through the same round trip; the test name
                // ties them to receiver, source and adapter.
                foreach (int file in new[] { 6010, 7020, 5530 })
                {
                    Assert.Empty(CalData(instrument, CommandType.SetCalValues, file, 7, -3.25).ResultInformation);
                    Assert.Equal(-3.25, CalData(instrument, CommandType.GetCalValues, file, 7).OutputData);

                    double[] values = { 1.5, 2.5, 3.5 };
                    // The range Index >= 2 AND Index < 5 covers indices 2, 3 and 4, so it takes
                    // exactly three values.
                    Assert.Empty(CalData(instrument, CommandType.SetCalValues, file, range: "Index >= 2 AND Index < 5", values: values).ResultInformation);
                    Assert.Equal(values, CalData(instrument, CommandType.GetCalValues, file, range: "Index >= 2 AND Index < 5").OutputDataArr);
                    // Writing the range leaves index 7 as it was.
                    Assert.Equal(-3.25, CalData(instrument, CommandType.GetCalValues, file, 7).OutputData);
                }

                // One value for a range of three indices is refused.
                Assert.EndsWith("The length of the InputDataArr does not match the index expression",
                    Error(CalData(instrument, CommandType.SetCalValues, 6010, range: "Index >= 2 AND Index < 5", values: new[] { 1.0 })));
                // An out-of-range file number and one that no hardware holds give different
                // errors.
                Assert.EndsWith("Invalid FileNumber", Error(CalData(instrument, CommandType.GetCalValues, 8000)));
                Assert.EndsWith("No Hardware available for this FileNumber", Error(CalData(instrument, CommandType.GetCalValues, 6991)));
            }
        }

        [Fact]
        public void AlignmentDataStoresClearsAndReloadsTheModuleFlash()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Index 0 is set to 1.5, and WriteCalFile then stores it.
                CalData(instrument, CommandType.SetCalValues, 6001, 0, 1.5);
                CalData(instrument, CommandType.WriteCalFile, 6001);
                CalData(instrument, CommandType.SetCalValues, 6001, 0, 2.5);
                // ReadCalFile replaces the unstored 2.5 with the stored 1.5.
                CalData(instrument, CommandType.ReadCalFile, 6001);
                Assert.Equal(1.5, CalData(instrument, CommandType.GetCalValues, 6001).OutputData);

                CalData(instrument, CommandType.ClearCalFile, 6001);
                // After ClearCalFile, index 0 reads 0.0.
                Assert.Equal(0.0, CalData(instrument, CommandType.GetCalValues, 6001).OutputData);

                // A file number outside every module reloads the cal data of receiver and source.
                Assert.Empty(CalData(instrument, CommandType.ReloadCalData, 0).ResultInformation);
                // The reload brings back 1.5, the value stored earlier, not the cleared 0.0.
                Assert.Equal(1.5, CalData(instrument, CommandType.GetCalValues, 6001).OutputData);
            }
        }

        private static Debug AnalogDebug(Instrument instrument, Agilent.SAPhysics.AnalogDebug.CommandEnum command, string testpoint = null)
        {
            return instrument.Serve<Debug>("AnalogDebug", new AnalogDebugParameters { Command = command, SelectedTestpoint = testpoint });
        }

        [Fact]
        public void AnalogDebugListsAndMeasuresEveryModulesTestpoints()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // Testpoint names take the form module_testpoint, twelve in all across the
                // modules.
                string[] list = AnalogDebug(instrument, Agilent.SAPhysics.AnalogDebug.CommandEnum.GetTestpointList).TestpointList;
                Assert.Contains("Receiver_+5V", list);
                Assert.Contains("Source_Source Digital Board Temp", list);
                Assert.Equal(12, list.Length);

                Debug measured = AnalogDebug(instrument, Agilent.SAPhysics.AnalogDebug.CommandEnum.MeasureTestpoint, "Source_Source Digital Board Temp");
                Assert.Empty(measured.ResultInformation);
                // The simulated board temperature reads 45.0, and the -12V rail reads -11.96.
                Assert.Equal(45.0, measured.TestpointReadValue);
                Assert.Equal(-11.96, AnalogDebug(instrument, Agilent.SAPhysics.AnalogDebug.CommandEnum.MeasureTestpoint, "Receiver_-12V").TestpointReadValue);

                // A known module with an unknown point reports the point alone, while an unknown
                // module prefix reports the whole name.
                Assert.EndsWith("Unknown test point: +6V", Error(AnalogDebug(instrument, Agilent.SAPhysics.AnalogDebug.CommandEnum.MeasureTestpoint, "Receiver_+6V")));
                Assert.EndsWith("Unknown name: Nothing_+5V", Error(AnalogDebug(instrument, Agilent.SAPhysics.AnalogDebug.CommandEnum.MeasureTestpoint, "Nothing_+5V")));
            }
        }

        [Fact]
        public void LatchAccessWritesAndReadsTheLatchesOfTheModulesAndTheAdapter()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // One request both writes and reads: the writes, including the lock, take effect
                // before the reads in the same request return.
                LatchAccessParameters write = new LatchAccessParameters();
                // Latch keys are the module name, a space and the latch name. A latch may take one
                // value or an array.
                write.SetValueTable["Receiver ATTEN"] = 5UL;
                write.SetValueTable["Source DAC_TABLE"] = new ulong[] { 1, 2, 3, 4 };
                write.SetValueTable["MpaProxy LoopbackSwitch"] = 3UL;
                write.SetLockStateTable["Receiver ATTEN"] = true;
                write.ReadValueArrayList.Add("Source DAC_TABLE");
                write.ReadLockStateArrayList.Add("Receiver ATTEN");
                Latches written = instrument.Serve<Latches>("LatchAccess", write);
                Assert.Empty(written.ResultInformation);
                Assert.Equal(new ulong[] { 1, 2, 3, 4 }, written.Values["Source DAC_TABLE"]);
                Assert.Equal(true, written.LockStates["Receiver ATTEN"]);

                LatchAccessParameters readAll = new LatchAccessParameters();
                // ALL reads every latch and lock state: thirteen values across the modules and the
                // adapter.
                readAll.ReadValueArrayList.Add("ALL");
                readAll.ReadLockStateArrayList.Add("ALL");
                Latches all = instrument.Serve<Latches>("LatchAccess", readAll);
                Assert.Empty(all.ResultInformation);
                Assert.Equal(5UL, all.Values["Receiver ATTEN"]);
                Assert.Equal(3UL, all.Values["MpaProxy LoopbackSwitch"]);
                // A latch never written reads 0 and unlocked.
                Assert.Equal(0UL, all.Values["Source ATTEN"]);
                Assert.Equal(true, all.LockStates["Receiver ATTEN"]);
                Assert.Equal(false, all.LockStates["Source ATTEN"]);
                Assert.Equal(13, all.Values.Count);

                LatchAccessParameters unknown = new LatchAccessParameters();
                unknown.ReadValueArrayList.Add("Receiver NO_SUCH_LATCH");
                // An unknown latch name returns at least one result entry.
                Assert.NotEmpty(instrument.Serve<Latches>("LatchAccess", unknown).ResultInformation);
            }
        }
    }
}
