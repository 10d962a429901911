/*
 * Checks the microcontroller commands on the loopback module: round trips through configuration,
 * GPIO, scratchpad and timeouts, status and log reporting after a rejected command, the request
 * lines that settings and interrupt-line calls produce, and the argument checks the library makes
 * itself.
 */
using System.Collections.Generic;
using System.Linq;
using RENDANOR.MesSyII.Lib;
using Xunit;

namespace Tests
{
    public class MicrocontrollerTests : Session
    {
        [Fact]
        public void BootloaderCallsAreRefusedWithoutTheKeyAndSendNothing()
        {
            // Wire stays empty, so a wrong key stops every bootloader call in the library and no
            // request reaches the module.
            string wire = Wire(() =>
            {
                Fails("CommandsMicrocontroller: Invalid key.", () => CommandsMicrocontroller.BootloaderClearFlash(1, "key"));
                Fails("CommandsMicrocontroller: Invalid key.", () => CommandsMicrocontroller.BootloaderWriteFlash(1, 0, new byte[4], "key"));
                Fails("CommandsMicrocontroller: Invalid key.", () => CommandsMicrocontroller.BootloaderReadFlash(1, 1, 0, "key", out _));
                Fails("CommandsMicrocontroller: Invalid key.", () => CommandsMicrocontroller.BootloaderReset(1, "key"));
            });
            Assert.Equal(string.Empty, wire);
        }

        [Fact]
        public void ConfigurationReadsBackWhatWasWritten()
        {
            // The 180 bytes count 0 to 179, so a shifted or truncated read-back would show.
            byte[] data = Enumerable.Range(0, 180).Select(i => (byte)i).ToArray();
            CommandsMicrocontroller.WriteConfiguration(1, new ConfigurationData(data));
            CommandsMicrocontroller.ReadConfiguration(1, out ConfigurationData configuration);
            Assert.Equal(data, configuration.Data);
        }

        [Fact]
        public void GpioInputReadsTheOutputWritten()
        {
            // The pin is a push-pull output, so its input bit reads back the level just written,
            // checked for both true and false.
            CommandsMicrocontroller.ConfigureGpio(1, IoPin.Gpio2, IoMode.OutputPushPull);
            CommandsMicrocontroller.WriteGpioOutputBit(1, IoPin.Gpio2, true);
            CommandsMicrocontroller.ReadGpioInputBit(1, IoPin.Gpio2, out bool value);
            Assert.True(value);
            CommandsMicrocontroller.WriteGpioOutputBit(1, IoPin.Gpio2, false);
            CommandsMicrocontroller.ReadGpioInputBit(1, IoPin.Gpio2, out value);
            Assert.False(value);
        }

        [Fact]
        public void LicenseInformationIsRead()
        {
            CommandsMicrocontroller.ReadLicenseInformation(1, out byte[] licenseBytes, out string licenseText);
            Assert.Empty(licenseBytes);
            Assert.Equal("none", licenseText);
        }

        [Fact]
        public void ScratchpadReadsBackWhatWasWritten()
        {
            CommandsMicrocontroller.WriteScratchpad(5, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            // The count is in 4-byte words: 3 words give 12 bytes, the 8 written followed by four
            // zeros.
            CommandsMicrocontroller.ReadScratchpad(5, 3, out byte[] data);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 0, 0, 0, 0 }, data);
        }

        [Fact]
        public void ScratchpadWriteIsLimitedToAPageOfWholeWords()
        {
            // 2052 is a multiple of 4 but too long for one page; 6 fits a page but is not a
            // multiple of 4.
            Fails("CommandsMicrocontroller: Requested EEPROM data length to write exceeds page size.", () => CommandsMicrocontroller.WriteScratchpad(5, new byte[2052]));
            Fails("CommandsMicrocontroller: EEPROM data length must be a multiple of 4.", () => CommandsMicrocontroller.WriteScratchpad(5, new byte[6]));
        }

        [Fact]
        public void StatusShowsARejectedCommand()
        {
            // Raw SPI byte 0x99 to microcontroller 4 is rejected with the one-byte answer 0xF2,
            // which the reads below then trace.
            CommandsHost.SendReceiveSpi(4, new List<byte> { 0x99 }, out byte[] rx);
            Assert.Equal(new byte[] { 0xF2 }, rx);

            CommandsMicrocontroller.ReadSystemInfo(4, true, out uint tick, out uint status, out byte major, out byte minor, out byte compatibility, out byte hardware);
            // Status bit 9 (0x200) is set after the rejected command, and the module reports
            // version 1.0, compatibility 0 and hardware 1.
            Assert.Equal((0x200u, (byte)1, (byte)0, (byte)0, (byte)1), (status & 0x200, major, minor, compatibility, hardware));
            CommandsMicrocontroller.ReadLog(4, true, out bool logFull, out List<Log> log);
            Assert.False(logFull);
            // The log holds an entry for the same bit 9, stamped no later than the tick just read.
            Assert.Contains(log, entry => entry.ErrorBit == 9 && entry.ErrorText == "Generic communication error" && entry.Timestamp <= tick);

            CommandsMicrocontroller.GetCpuLoad(4, out int counter, out int percent, out decimal mainLoopDuration);
            Assert.InRange(percent, 0, 100);
            Assert.True(mainLoopDuration > 0);
            CommandsMicrocontroller.ReadBufferSizes(4, out List<BufferSize> buffers);
            // 14 buffer entries, the first named for host communication.
            Assert.Equal(14, buffers.Count);
            Assert.StartsWith("Host communication", buffers[0].Name);
            CommandsMicrocontroller.Debug(4, 0x42, out byte[] dataOut);
            Assert.Equal(new byte[] { 0x42 }, dataOut);
        }

        [Fact]
        public void SettingsAreSent()
        {
            // Contains is used because Wire captures the whole printed line, not only these bytes.
            Assert.Contains("D40081", Wire(() => CommandsMicrocontroller.ChangeSpiSpeed(1, SpiPrescaler.Prescaler256)));
            Assert.Contains("D68000", Wire(() => CommandsMicrocontroller.Reset(1, true, false, false, false, false, false, false, false)));
            Assert.Contains("D60041", Wire(() => CommandsMicrocontroller.Reset(1, false, true, false, false, false, false, false, true)));
            CommandsMicrocontroller.SetLedFunction(1, GreenLedFunction.SystemUsage, OrangeLedFunction.CanRx);
            CommandsMicrocontroller.LogToCan(1);
            CommandsMicrocontroller.SetTimeout(1, 300, out ushort previous);
            CommandsMicrocontroller.SetTimeout(1, previous, out ushort back);
            // SetTimeout returns the previous value, so restoring it gives back 300.
            Assert.Equal(300, back);
        }

        [Fact]
        public void CompleteResetCannotClearBuffersToo()
        {
            // A controller reset (the first flag) together with any other clear flag is refused.
            Fails("CommandsMicrocontroller: A controller reset cannot be performed if other components should be cleared too.", () =>
                CommandsMicrocontroller.Reset(1, true, true, false, false, false, false, false, false));
        }

        [Fact]
        public void InterruptLinesAreSet()
        {
            CommandsMicrocontroller.SetInterruptLineHost2Uc(1, Host2UcFunction.TriggerErrorOut);
            CommandsMicrocontroller.SetInterruptLineUc2HostNone(1);
            CommandsMicrocontroller.SetInterruptLineUc2HostErrorDetected(1);
            // The message count 0x1234 and the value 10 (0x0A) end the request.
            Assert.Contains("C402D000001234000A", Wire(() =>
                CommandsMicrocontroller.SetInterruptLineUc2HostNumberCanMessagesHit(1, CanController.Can2Onboard, true, true, 0x1234, 10)));
        }

        [Fact]
        public void MirrorPasses()
        {
            // Passes when the mirror call throws nothing.
            CommandsMicrocontroller.Mirror(1, 64, true);
        }

        [Fact]
        public void ControllerIndexIsLimitedTo1To5()
        {
            // Indexes 0 and 6, on either side of 1 to 5, are both refused.
            Fails("CommandsMicrocontroller: Microcontroller index out of range (allowed: 1-5).", () => CommandsMicrocontroller.SetCanBaudrate(0, CanController.Can1External, CanBaudrate.KBit500));
            Fails("CommandsMicrocontroller: Microcontroller index out of range (allowed: 1-5).", () => CommandsMicrocontroller.SetCanBaudrate(6, CanController.Can1External, CanBaudrate.KBit500));
        }
    }
}
