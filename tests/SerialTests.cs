/*
 * Checks the serial commands on the loopback module: interface setup through both
 * ConfigureSerialInterface overloads, a send read back in two parts, repeater configuration and
 * run states, and scheduler tables whose messages are read back, together with the library's
 * length and index checks.
 */
using System.Collections.Generic;
using RENDANOR.MesSyII.Lib;
using Xunit;

namespace Tests
{
    public class SerialTests : Session
    {
        [Fact]
        public void SerialDataSentIsReadBack()
        {
            CommandsMicrocontroller.SetSerialTransceiverState(4, SerialController.Serial2, true);
            // The baud rate goes out as 32-bit hex (115200 = 0x0001C200, 9600 = 0x00002580) and
            // the word length as 8 or 9; the SerialConfiguration overload yields the same layout.
            Assert.Contains("41" + "20" + "0001C200" + "08" + "65" + "0A" + "00", Wire(() =>
                CommandsMicrocontroller.ConfigureSerialInterface(4, SerialController.Serial2, 115200, SerialWorldLength.Bit8, SerialParity.Even, SerialStopbit.Bit1, false)));
            Assert.Contains("41" + "20" + "00002580" + "09" + "6F" + "14" + "01", Wire(() =>
                CommandsMicrocontroller.ConfigureSerialInterface(4, new SerialConfiguration(SerialController.Serial2, 9600, SerialWorldLength.Bit9, SerialParity.Odd, SerialStopbit.Bit2, true))));

            CommandsMicrocontroller.SendSerialData(4, SerialController.Serial2, new byte[] { 1, 2, 3, 4, 5 });
            // Reading 3 of the 5 bytes sent returns them in order with 2 remaining; the next read
            // asks for 10 and gets only the 2 left.
            CommandsMicrocontroller.ReadSerialData(4, SerialController.Serial2, 3, out byte overflow, out int requested, out int serialized, out int remaining, out byte[] data);
            Assert.Equal((0, 3, 3, 2), (overflow, requested, serialized, remaining));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            CommandsMicrocontroller.ReadSerialData(4, SerialController.Serial2, 10, out _, out _, out _, out remaining, out data);
            Assert.Equal(new byte[] { 4, 5 }, data);
            Assert.Equal(0, remaining);
        }

        [Fact]
        public void SerialRepeaterIsConfiguredAndRun()
        {
            // After the ID 0x01020304 the mask FFFF is sent before the expected data 0102,
            // although the call takes the expected data first (the length check below confirms the
            // argument order), and the reply byte 9 ends the request.
            Assert.Contains("44" + "02" + "10" + "02" + "01" + "01020304" + "FFFF" + "0102" + "09", Wire(() =>
                CommandsMicrocontroller.ConfigureSerialRepeater(1, 2, SerialController.Serial1, 0x01020304, new byte[] { 1, 2 }, new byte[] { 0xFF, 0xFF }, new byte[] { 9 })));
            // Empty expected data and an empty mask are accepted.
            CommandsMicrocontroller.ConfigureSerialRepeater(1, new SerialRepeater(3, SerialController.Serial5, new byte[0], new byte[0], new byte[] { 1 }));
            // The global form sends no object; the call after it sends one state, for index 2 on
            // Serial1.
            Assert.Contains("45" + "1F" + "00" + "00", Wire(() => CommandsMicrocontroller.SetRunStateSerialRepeater(1, true)));
            Assert.Contains("45" + "00" + "00" + "01" + "02" + "11", Wire(() => CommandsMicrocontroller.SerialSetRunStateRepeater(1, false, false,
                new SerialObjectRunState { Controller = SerialController.Serial1, Index = 2, Enable = true })));
        }

        [Fact]
        public void SerialRepeaterRejectsMaskOfAnotherLengthAndTooLongData()
        {
            Fails("SerialRepeater: Length of expected data and length of mask must be identical.", () =>
                CommandsMicrocontroller.ConfigureSerialRepeater(1, 1, SerialController.Serial1, 0, new byte[2], new byte[1], new byte[1]));
            Fails("SerialRepeater: Serial data length is limited to 255 bytes.", () =>
                CommandsMicrocontroller.ConfigureSerialRepeater(1, 1, SerialController.Serial1, 0, new byte[1], new byte[1], new byte[256]));
        }

        [Fact]
        public void SchedulerMessagesAreAnsweredUpToTheirReceiveLimit()
        {
            // Message 0 has four bytes and receive limit 2; message 1 has one byte and limit 4.
            CommandsMicrocontroller.SerialSetSchedulerTable(1, SerialController.Serial3, 2, new List<SerialSchedulerMessage>
            {
                new SerialSchedulerMessage(true, 10, new byte[] { 1, 2, 3, 4 }, 2),
                new SerialSchedulerMessage(false, 0, new byte[] { 5 }, 4),
            });
            CommandsMicrocontroller.SerialSetSchedulerTableAndState(1, SerialController.Serial3, 2, SerialSchedulerState.StartAfterCompleted);

            // Reads return the message bytes cut to its receive limit: message 0 gives {1, 2} with
            // 2 requested, while message 1 gives its single byte though 4 are requested.
            CommandsMicrocontroller.SerialSchedulerReadMessage(1, SerialController.Serial3, 2, 0, out bool newData, out byte requested, out byte[] data);
            Assert.Equal((true, (byte)2), (newData, requested));
            Assert.Equal(new byte[] { 1, 2 }, data);
            CommandsMicrocontroller.SerialSchedulerReadMessage(1, SerialController.Serial3, 2, 1, out _, out requested, out data);
            Assert.Equal(4, requested);
            Assert.Equal(new byte[] { 5 }, data);

            // Replacing message 1 with {6, 7} and limit 1 reads back only {6}.
            CommandsMicrocontroller.SerialSchedulerModifyMessage(1, SerialController.Serial3, 2, 1, new SerialSchedulerMessage(false, 5, new byte[] { 6, 7 }, 1));
            CommandsMicrocontroller.SerialSchedulerReadMessage(1, SerialController.Serial3, 2, 1, out _, out _, out data);
            Assert.Equal(new byte[] { 6 }, data);
        }

        [Fact]
        public void SchedulerRejectsLongTxTableIndexOver3AndAMissingMessage()
        {
            // 17 bytes exceed the 16-byte TX limit.
            Fails("SerialRepeater: TX length is limited to 16.", () => CommandsMicrocontroller.SerialSetSchedulerTable(1, SerialController.Serial3, 0,
                new List<SerialSchedulerMessage> { new SerialSchedulerMessage(false, 0, new byte[17], 0) }));
            // Table index 4 is one over the limit of 3.
            Fails("SerialBase: Table index is limited to 3.", () => CommandsMicrocontroller.SerialSetSchedulerTableAndState(1, SerialController.Serial3, 4, SerialSchedulerState.StartAfterCompleted));
            // No test sets table 3 on Serial4, so the module answers with command error 0xF1 and
            // the library raises it as this exception.
            Fails("CommandsMicrocontroller: Command error 0xF1 (Parameter out of range) detected.", () =>
                CommandsMicrocontroller.SerialSchedulerReadMessage(1, SerialController.Serial4, 3, 0, out _, out _, out _));
        }
    }
}
