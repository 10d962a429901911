/*
 * Checks the host-side commands and the connection life cycle against the loopback module: version
 * and temperature parsing, SPI configuration and transfers, the SPI command timeout, and how
 * Connect fails on a second call, where nothing listens and on a mismatched compatibility level.
 * Tests that reconnect call Disconnect first, because Session's constructor has already connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENDANOR.MesSyII.Lib;
using Xunit;

namespace Tests
{
    public class HostTests : Session
    {
        [Fact]
        public void DisconnectThenConnectOpensANewSession()
        {
            Communication.Disconnect();
            // Connect returns nonzero here, and the version read that follows shows the new
            // session answers.
            Assert.NotEqual(0, Communication.Connect(Address, 1000, 2));
            CommandsHost.GetVersions(out string rt, out _, out _, out _);
            Assert.Equal("2026-12-14", rt);
        }

        [Fact]
        public void GetVersionsParsesTheModuleVersions()
        {
            CommandsHost.GetVersions(out string rt, out string fpga, out string hw, out string compatibility);
            Assert.Equal(new[] { "2026-12-14", "1.2.3", "0x00010002", "0" }, new[] { rt, fpga, hw, compatibility });
        }

        [Fact]
        public void GetTemperaturesParsesEachSensor()
        {
            CommandsHost.GetTemperatures(out List<Temperature> temperatures);
            // Labels keep their padding, as the trailing spaces of "Board   " show.
            Assert.Equal(new[] { "CPU core", "FPGA die", "Board   " }, temperatures.Select(t => t.Label));
            Assert.All(temperatures, t => Assert.InRange(t.Current, t.Min, t.Max));
            Assert.All(temperatures, t => Assert.InRange(t.Current, 30.0, 60.0));
        }

        [Fact]
        public void ConfigureSpiSendsTheDividerAndDelaySteps()
        {
            // 20 MHz gives divider 1; 350 ns and 200 ns give (350 - 100) / 25 = 10 and 4 steps.
            Assert.Contains("SPI_Configure 0100010A0A0401010100", Wire(() => CommandsHost.ConfigureSpi(1, 20, 350, 200)));
            // At 1 MHz the divider is 20 / 1 = 20 (0x14), and 100 ns for both delays gives (100 -
            // 100) / 25 = 0 steps.
            Assert.Contains("SPI_Configure 020014", Wire(() => CommandsHost.ConfigureSpi(2, 1, 100, 100)));
        }

        [Fact]
        public void ConfigureSpiRejectsFrequenciesWithoutWholeDividerAndDelaysOutOfRange()
        {
            // 20 MHz / 3 MHz gives no whole divider.
            Fails("CommandsHost: SPI frequency calculation failed.", () => CommandsHost.ConfigureSpi(1, 3, 350, 350));
            // 75 ns is below the 100 ns base, so (75 - 100) / 25 would be negative.
            Fails("CommandsHost: Timing parameters out of range.", () => CommandsHost.ConfigureSpi(1, 20, 75, 350));
            // 6500 ns gives (6500 - 100) / 25 = 256 steps, which is refused.
            Fails("CommandsHost: Timing parameters out of range.", () => CommandsHost.ConfigureSpi(1, 20, 350, 6500));
        }

        [Fact]
        public void SendReceiveSpiReturnsTheMicrocontrollerAnswer()
        {
            CommandsHost.SendReceiveSpi(1, new List<byte> { 0xD1, 0x00, 0x05 }, out byte[] rx);
            Assert.Equal(new byte[] { 0xA0, 0xFF, 0xFA }, rx);
        }

        [Fact]
        public void SpiDebugReceiveReturnsTheSentBytes()
        {
            CommandsHost.SendSpiDebug(3, new List<byte> { 0x55, 0x01, 0x00, 0x00, 0x12, 0x34 });
            CommandsHost.ReceiveSpiDebug(3, out byte[] rx);
            Assert.Equal(new byte[] { 0x55, 0x01, 0x00, 0x00, 0x12, 0x34 }, rx);
        }

        [Fact]
        public void SetSpiCommandTimeoutReturnsThePreviousValue()
        {
            // The value given back is the one in force before the call, so restoring it returns
            // 250.
            CommandsHost.SetSpiCommandTimeout(250, out uint previous);
            CommandsHost.SetSpiCommandTimeout(previous, out uint back);
            Assert.Equal(250u, back);
        }

        [Fact]
        public void ConnectTwiceWithoutDisconnectFails()
        {
            // Session's constructor already connected, so this second Connect is refused.
            Fails("Communication: TCP connection already opened.", () => Communication.Connect(Address, 1000, 3));
        }

        [Fact]
        public void ConnectFailsWhereNoModuleListens()
        {
            // The stand-in is not on this machine's IPv6 loopback, so both system ports refuse.
            Communication.Disconnect();
            Fails("Communication: Failed to open system ports 0xC390/0xc391).", () => Communication.Connect("::1", 1000, 5));
        }

        [Fact]
        public void ConnectFailsOnAnotherCompatibilityLevel()
        {
            Communication.Disconnect();
            // The module now reports level 1 while the library expects 0; the finally block resets
            // it so later tests can connect.
            StandIn.Level = 1;
            try
            {
                Fails("Communication: Compatibility level mismatch (RT: 1, DLL: 0).", () => Communication.Connect(Address, 1000, 4));
            }
            finally
            {
                StandIn.Level = 0;
            }
        }

        [Fact]
        public void ModuleErrorIsReportedAndTheSessionGoesOn()
        {
            // The GPIO calls do not check the index; the module has no microcontroller 6.
            Exception error = Assert.Throws<Exception>(() => CommandsMicrocontroller.ConfigureGpio(6, IoPin.Gpio0, IoMode.InputFloating));
            Assert.StartsWith("Communication: LabVIEW error (SPI_SendReceive) ", error.Message);
            // A later command still succeeds, showing the session survives the module error.
            CommandsHost.SetSpiCommandTimeout(100, out _);
        }
    }
}
