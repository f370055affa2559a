using System.Collections;
using Agilent.ObtPhysics.Simulation;
using Agilent.SAPhysics.NoiseSource;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class NoiseSourceTests
    {
        private static CompleteEventArgs Serve(Instrument instrument, NoiseSourceType type, bool readOn, bool powerOn)
        {
            return instrument.Serve<CompleteEventArgs>("NoiseSource", new NoiseSourceParameters
            {
                NoiseSourceType = type,
                TemperatureReadOn = readOn,
                EepromFormatType = readOn ? EepromFormatType.EnrFile : EepromFormatType.None,
                PowerOn = powerOn
            });
        }

        [Fact]
        public void TheConnectedSourceIsReadOverUsbAndSwitched()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                SimulatedNoiseSource.Temperature = 301.6;
                CompleteEventArgs result = Serve(instrument, NoiseSourceType.SNS, true, true);

                Assert.Empty(result.ResultInformation);
                Assert.True(result.ValidHardware);
                Assert.Equal(301.0, result.Temperature);
                string enr = (string)result.EepromData["EnrFile"];
                Assert.Contains("\n18000000000,14.32\n", enr);
                Assert.Equal(SimulatedNoiseSource.EnrTable, enr);
                Assert.True(SimulatedNoiseSource.PowerOn);

                Serve(instrument, NoiseSourceType.SNS, true, false);
                Assert.False(SimulatedNoiseSource.PowerOn);
            }
        }

        [Fact]
        public void NoReadsAskedGiveNoTemperatureNorEepromDataButSwitchTheSource()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                CompleteEventArgs result = Serve(instrument, NoiseSourceType.SNS, false, true);

                Assert.True(result.ValidHardware);
                Assert.Equal(0.0, result.Temperature);
                Assert.Empty(result.EepromData);
                Assert.True(SimulatedNoiseSource.PowerOn);
                Serve(instrument, NoiseSourceType.SNS, false, false);
            }
        }

        [Fact]
        public void TypeOffReadsNothingAndKeepsTheSourceOff()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                Serve(instrument, NoiseSourceType.SNS, false, true);
                CompleteEventArgs result = Serve(instrument, NoiseSourceType.Off, true, true);

                Assert.Empty(result.ResultInformation);
                Assert.True(result.ValidHardware);
                Assert.Equal(0.0, result.Temperature);
                Assert.Empty(result.EepromData);
                Assert.False(SimulatedNoiseSource.PowerOn);
            }
        }

        [Fact]
        public void WithoutASourceOnTheBusTheHardwareIsNotValidUntilItIsPluggedIn()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                try
                {
                    SimulatedUsbBus.Unplug(SimulatedUsbBus.NoiseSource);
                    CompleteEventArgs result = Serve(instrument, NoiseSourceType.SNS, true, true);

                    Assert.Empty(result.ResultInformation);
                    Assert.False(result.ValidHardware);
                }
                finally
                {
                    SimulatedUsbBus.Plug(SimulatedUsbBus.NoiseSource);
                }
                Assert.True(Serve(instrument, NoiseSourceType.SNS, false, false).ValidHardware);
            }
        }
    }
}
