/*
 * Tests the NoiseSource request against the simulated noise source on the USB bus. A Serve helper
 * sets the source type, whether to read the temperature and the ENR file from the EEPROM, and the
 * power state; the tests then check the reply and SimulatedNoiseSource.PowerOn. Every test leaves
 * the source switched off, and the unplug test plugs the device back in a finally block. The last
 * test talks to the device directly through HADS.WinUsbDevice and its address classes, below the
 * request.
 */
using System.Collections;
using System.Text;
using Agilent.ObtPhysics.Simulation;
using Agilent.SAPhysics.NoiseSource;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class NoiseSourceTests
    {
        /// <summary>
        /// One flag drives both reads: readOn sets TemperatureReadOn and chooses EnrFile rather
        /// than None as the EEPROM format.
        /// </summary>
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
                CompleteEventArgs result = Serve(instrument, NoiseSourceType.SNS, true, true);

                Assert.Empty(result.ResultInformation);
                Assert.True(result.ValidHardware);
                // The device reads 296.8 K; the driver reads whole kelvin.
                Assert.Equal(296.0, result.Temperature);
                // The whole ENR file text is compared, including the newline that ends every line.
                Assert.Equal("# Smart noise source ENR table\n# Frequency (Hz),ENR (dB)\n10000000,15.21\n100000000,15.17\n1000000000,15.06\n"
                    + "2000000000,14.98\n4000000000,14.85\n6000000000,14.77\n8000000000,14.71\n10000000000,14.62\n12000000000,14.55\n"
                    + "14000000000,14.49\n18000000000,14.32\n", (string)result.EepromData["EnrFile"]);
                Assert.True(SimulatedNoiseSource.PowerOn);

                // The same type with power off switches the simulated source off again.
                Serve(instrument, NoiseSourceType.SNS, true, false);
                Assert.False(SimulatedNoiseSource.PowerOn);
            }
        }

        [Fact]
        public void NoReadsAskedGiveNoTemperatureNorEepromDataButSwitchTheSource()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                // With no reads asked, Temperature stays 0.0 and EepromData is empty, but the
                // power setting still applies.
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
                // Type Off overrides both the read flags and powerOn, so the source that was just
                // switched on ends up off.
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
                    // With no source on the bus, the reply carries no information entries and
                    // reports ValidHardware as false.
                    CompleteEventArgs result = Serve(instrument, NoiseSourceType.SNS, true, true);

                    Assert.Empty(result.ResultInformation);
                    Assert.False(result.ValidHardware);
                }
                finally
                {
                    SimulatedUsbBus.Plug(SimulatedUsbBus.NoiseSource);
                }
                // Once the device is plugged back, the hardware is valid again.
                Assert.True(Serve(instrument, NoiseSourceType.SNS, false, false).ValidHardware);
            }
        }

        [Fact]
        public void TheSourcesAddressesReadWithOnlyTheWritePipeSetAndIntoBuffersShorterThanABanner()
        {
            // Disposing the device at the end of the using block frees it for later tests.
            using (HADS.WinUsbDevice device = new HADS.WinUsbDevice())
            {
                device.ConnectToUsbDevice(new HADS.DeviceString(SimulatedUsbBus.NoiseSource.DeviceId));

                // the read pipe follows the write pipe, as an IN pipe
                HADS.UsbSnsTempAddress temperature = new HADS.UsbSnsTempAddress(device, null) { WritePipe = 1 };
                // Init runs after WritePipe is set, so the read pipe is derived from that write
                // pipe.
                temperature.Init();
                ulong kelvin;
                // The value comes back in whole kelvin: 296.
                temperature.read(out kelvin);
                Assert.Equal(296UL, kelvin);

                // Both pipes are set to 1 here.
                HADS.WinUsbEepromBlockAddressEx eeprom = new HADS.WinUsbEepromBlockAddressEx(device, null) { WritePipe = 1, ReadPipe = 1 };
                eeprom.Init();
                byte[] start = new byte[10];
                // Reading 10 bytes returns only the first 10 characters of the ENR file, shorter
                // than its first line.
                eeprom.read(start.Length, start, 0);
                Assert.Equal("# Smart no", Encoding.ASCII.GetString(start));
            }
        }
    }
}
