/*
 * Builds command payloads for microcontrollers with indices 1 to 5, exchanges them over SPI and
 * turns the answers into typed results. Most public commands check the controller index and fill a
 * byte list with a one-byte command code. Big-endian fields or serialized objects follow that
 * code. The list goes through SendReceiveRaw, and CheckAnswer then requires a first byte of 0xA0
 * and, where the size is known, an exact reply length. Reply fields are read at fixed offsets
 * after that status byte. Bootloader commands first compare the MD5 hash of a key with a stored
 * constant, and a separate debug path frames the payload with Protocol and can append hex TX/RX
 * lines to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Every member is static and the only fields are constants, so calls share no state through
    /// this class and may target any controller in any order.
    /// </summary>
    public class CommandsMicrocontroller
    {
        /// <summary>
        /// Passed as the first argument of every Error.Throw call in this class.
        /// </summary>
        private const string Source = "CommandsMicrocontroller";
        /// <summary>
        /// Byte limit for scratchpad transfers: WriteScratchpad rejects longer data, and
        /// ReadScratchpad rejects word counts whose byte size exceeds it. For example, 512 words
        /// (2048 bytes) pass and 513 words (2052 bytes) fail.
        /// </summary>
        private const int EepromPageSize = 2048;
        /// <summary>
        /// Each bootloader command compares this with Key.GetMd5Hash(key) before building a frame
        /// or checking the controller index.
        /// </summary>
        private const string BootloaderKeyHash = "<BOOTLOADER_KEY_MD5_HASH>";

        /// <summary>
        /// With useDebugCommands set, the payload goes through the framed debug path without a log
        /// file. Otherwise the payload list is handed as it is to CommandsHost.SendReceiveSpi.
        /// Every command in this class passes false, so they all take the SendReceiveSpi branch.
        /// </summary>
        private static void SendReceiveRaw(bool useDebugCommands, byte controller, List<byte> tx, out byte[] rx)
        {
            if (useDebugCommands)
            {
                SendReceiveWithLogRaw(controller, string.Empty, tx, out rx);
                // Returning here keeps a debug exchange from also issuing a second exchange
                // through SendReceiveSpi.
                return;
            }

            CommandsHost.SendReceiveSpi(controller, tx, out rx);
        }

        /// <summary>
        /// Overload that always takes the debug path and passes logFile on, so TX/RX lines are
        /// written whenever logFile is neither null nor empty.
        /// </summary>
        private static void SendReceiveRaw(byte controller, string logFile, List<byte> tx, out byte[] rx)
        {
            SendReceiveWithLogRaw(controller, logFile, tx, out rx);
        }

        private static void SendReceiveWithLogRaw(byte controller, string logFile, List<byte> tx, out byte[] rx)
        {
            // Protocol.Build produces the frame that is actually sent, so the TX log line shows
            // the framed bytes rather than the bare payload.
            List<byte> frame = Protocol.Build(tx);
            CommandsHost.SendSpiDebug(controller, frame);

            byte[] answer;
            // The raw answer is kept in its own variable so it can be logged before
            // Protocol.ProcessAnswer extracts the user data from it.
            CommandsHost.ReceiveSpiDebug(controller, out answer);

            // A null or empty logFile skips logging. Otherwise each exchange appends three lines:
            // TX, RX and a single-space separator line.
            if (!string.IsNullOrEmpty(logFile))
            {
                string[] lines = new string[3];
                lines[0] = Log("TX", frame);
                lines[1] = Log("RX", answer.ToList());
                lines[2] = " ";
                // File.AppendAllLines creates the file if it does not exist, so the log keeps
                // growing across calls.
                File.AppendAllLines(logFile, lines);
            }

            // Only the processed answer is returned, and callers treat its first byte as the
            // command status.
            rx = Protocol.ProcessAnswer(answer);
        }

        /// <summary>
        /// Builds one log line from the local time with milliseconds, the direction tag and the
        /// bytes as space-separated two-digit uppercase hex. For example, bytes 0x01 and 0xAB give
        /// 01 AB.
        /// </summary>
        private static string Log(string text, List<byte> data)
        {
            string hex = string.Empty;
            foreach (byte value in data)
            {
                // Each byte adds its hex pair plus a space. The Trim below removes the final
                // space, so an empty list yields an empty hex field.
                hex += string.Format("{0:X2} ", value);
            }
            hex = hex.Trim();

            return string.Format("[{0:yyyy-MM-dd HH:mm:ss:fff}] [{1}] [{2}]", DateTime.Now, text, hex);
        }

        /// <summary>
        /// Validates a processed answer in three steps: at least one byte must be present, the
        /// first byte must be the success status 0xA0, and a positive expectedLength must equal the
        /// total length including that status byte. The default of -1 skips the length check.
        /// Variable-length commands use it to read their length fields first, then call again with
        /// the computed length.
        /// </summary>
        private static void CheckAnswer(byte[] data, int expectedLength = -1)
        {
            int length = data.Length;
            // An empty answer has no status byte to inspect and gets its own message.
            if (length < 1)
            {
                Error.Throw(Source, "No user data status found.");
            }

            byte status = data[0];
            // Any status other than 0xA0 is reported as an error, including 0xA1 (answer pending),
            // with its text looked up for the message.
            if (status != 0xA0)
            {
                Error.Throw(Source, "Command error 0x{0:X2} ({1}) detected.", status, GetCommandErrorText(status));
            }

            // The length includes the status byte, so a command whose reply is only the status
            // expects 1.
            if (expectedLength > 0 && length != expectedLength)
            {
                Error.Throw(Source, "User data length mismatch (expected: {0}, received: {1}).", expectedLength, length);
            }
        }

        /// <summary>
        /// Maps a command status byte to text for error messages; any value not listed falls back
        /// to a generic text.
        /// </summary>
        private static string GetCommandErrorText(byte status)
        {
            switch (status)
            {
                case 0xA0:
                    return "Success";
                case 0xA1:
                    return "Answer pending";
                case 0xE0:
                    return "SPI RX timeout";
                case 0xE1:
                    return "Invalid signratue";
                case 0xE2:
                    return "Unsupported protocol version";
                case 0xE3:
                    return "Too much data received";
                case 0xE4:
                    return "Busy";
                case 0xE5:
                    return "Wrong CRC";
                case 0xF0:
                    return "Wrong command length";
                case 0xF1:
                    return "Parameter out of range";
                case 0xF2:
                    return "Unknown command";
                case 0xF3:
                    return "Generic processing error";
                case 0xF4:
                    return "Out of of memory";
                case 0xFE:
                    return "Command not supported";
                default:
                    return "Undefined error";
            }
        }

        /// <summary>
        /// Controller indices are 1-based: 0 and anything above 5 are rejected, so 5 passes and 6
        /// fails.
        /// </summary>
        private static void CheckControllerIndex(byte controller)
        {
            if (controller == 0 || controller > 5)
            {
                Error.Throw(Source, "Microcontroller index out of range (allowed: 1-5).");
            }
        }

        // <CmdDef>

        public static void BootloaderClearFlash(byte controller, string key)
        {
            // Bootloader erase command 0xDD with no parameters. The key check runs first, so a
            // wrong key is rejected even when the controller index is also invalid.
            if (Key.GetMd5Hash(key) != BootloaderKeyHash)
            {
                Error.Throw(Source, "Invalid key.");
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // The payload is just the command byte, and the reply must be just the status byte.
            tx.Add(0xDD);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 0x01);
        }

        public static void BootloaderWriteFlash(byte controller, ushort offset, byte[] data, string key)
        {
            // Writes whole 32-bit words. The payload is 0xDE, the word count as a big-endian u16,
            // the offset as a big-endian u16, then the raw data bytes.
            if (Key.GetMd5Hash(key) != BootloaderKeyHash)
            {
                Error.Throw(Source, "Invalid key.");
            }

            int lengthBytes = data.Length;
            // Data must be a whole number of 32-bit words: 12 bytes give numberU32 = 3, while 10
            // bytes are rejected.
            if (lengthBytes % 4 != 0)
            {
                Error.Throw(Source, "Input data length must be a multiple of 4.");
            }
            // The cast keeps only 16 bits, so a data length of 262144 bytes (65536 words) would
            // send a word count of 0.
            ushort numberU32 = (ushort)(lengthBytes / 4);

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xDE);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
            tx.AddRange(BigEndianBitConverter.GetBytes(offset));
            tx.AddRange(data);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 0x01);
        }

        public static void BootloaderReadFlash(byte controller, ushort numberU32, ushort offset, string key, out byte[] data)
        {
            // Requests numberU32 words starting at offset with command 0xDF. The reply is the
            // status byte followed by 4 bytes per word.
            if (Key.GetMd5Hash(key) != BootloaderKeyHash)
            {
                Error.Throw(Source, "Invalid key.");
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xDF);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
            tx.AddRange(BigEndianBitConverter.GetBytes(offset));

            SendReceiveRaw(false, controller, tx, out rx);

            // For example, numberU32 = 8 expects 1 + 32 = 33 bytes, and data then holds the 32
            // bytes after the status.
            CheckAnswer(rx, 0x01 + (4 * numberU32));

            data = rx.Skip(1).ToArray();
        }

        // Performed before reset, so no checks of valid rx buffer
        public static void BootloaderReset(byte controller, string key)
        {
            // Sends command 0xE0, and no reply is ever examined or returned.
            if (Key.GetMd5Hash(key) != BootloaderKeyHash)
            {
                Error.Throw(Source, "Invalid key.");
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xE0);

            // The bare catch swallows every exception type from the exchange, not only timeouts,
            // so a failed send is also silent to the caller.
            try
            {
                SendReceiveRaw(false, controller, tx, out rx);
            }
            catch
            {
                // Prevent timeout exception
            }
        }

        public static void SetCanTermination(byte controller, CanController canController, TerminationResistorValue value)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // Packs the CAN controller into the high nibble and the resistor value into the low
            // nibble. For example, controller value 1 and resistor value 2 give 0x12. A value
            // above 15 would spill into the controller bits.
            byte type = (byte)((byte)canController << 4 | (byte)value);

            CheckControllerIndex(controller);

            tx.Add(0x01);
            tx.Add(type);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetCanBaudrate(byte controller, CanController canController, CanBaudrate baudrate)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // Uses the same nibble packing as the termination command, with the baud rate code in
            // the low nibble.
            byte type = (byte)((byte)canController << 4 | (byte)baudrate);

            CheckControllerIndex(controller);

            tx.Add(0x02);
            tx.Add(type);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetCanTransceiverState(byte controller, CanController canController, bool enable)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // The controller sits in the high nibble; bit 0 is set to enable the transceiver and
            // left clear to disable it.
            byte type = (byte)((byte)canController << 4);

            if (enable)
            {
                type |= 0x01;
            }

            CheckControllerIndex(controller);

            tx.Add(0x03);
            tx.Add(type);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetCanFilter(byte controller, CanFilter filter)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x05);
            // The filter layout is produced entirely by CanFilter.Serialize; this method only puts
            // command 0x05 in front of it.
            tx.AddRange(CanFilter.Serialize(filter));

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        /// <summary>
        /// Wraps the single message in a list so that one method builds every send frame.
        /// </summary>
        public static void SendCanMessage(byte controller, CanMessage message)
        {
            List<CanMessage> messages = new List<CanMessage>();
            messages.Add(message);

            SendCanMessage(controller, messages);
        }

        public static void SendCanMessage(byte controller, List<CanMessage> messages)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            int numberMessages = messages.Count;

            // The message count travels as a big-endian u16, so more than 65535 messages cannot be
            // represented and are rejected before any frame is built.
            if (numberMessages > 0xFFFF)
            {
                Error.Throw(Source, "Number of messages to send out of range.");
            }

            CheckControllerIndex(controller);

            tx.Add(0x06);
            tx.AddRange(BigEndianBitConverter.GetBytes((ushort)numberMessages));

            foreach (CanMessage message in messages)
            {
                // Messages follow the count back to back, in list order.
                tx.AddRange(CanMessage.Serialize(message));
            }

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        /// <summary>
        /// Reads up to numberRequestedMessages received messages from one CAN controller. The reply
        /// has a 9-byte header: status, overflow byte, and a flags byte whose bit 0 marks RX
        /// timestamps. Next come the requested, serialized and remaining counts as big-endian u16
        /// at offsets 3, 5 and 7. 17 bytes per message follow from offset 9.
        /// </summary>
        public static void ReadCanMessages(byte controller, CanController canController, ushort numberRequestedMessages, out byte overflow, out bool containsRxTimestamp, out int numberRequestedMessagesOut, out int numberSerializedMessages, out int numberRemainingMessages, out List<CanMessage> messages)
        {
            messages = new List<CanMessage>();
            List<byte> tx = new List<byte>();
            byte[] rx;
            byte type = 0x00;

            // Only CAN2 onboard sets bit 4, and every other controller value leaves the type byte
            // at 0x00.
            if (canController == CanController.Can2Onboard)
            {
                type |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0x07);
            tx.Add(type);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberRequestedMessages));

            SendReceiveRaw(false, controller, tx, out rx);
            // This first call checks only the status, because the expected length depends on the
            // serialized count read below.
            CheckAnswer(rx);

            overflow = rx[1];
            containsRxTimestamp = (rx[2] & 0x01) > 0;
            numberRequestedMessagesOut = BigEndianBitConverter.ToUInt16(rx, 3);
            numberSerializedMessages = BigEndianBitConverter.ToUInt16(rx, 5);
            numberRemainingMessages = BigEndianBitConverter.ToUInt16(rx, 7);

            // For example, 3 serialized messages require exactly 9 + 51 = 60 bytes. Any extra or
            // missing byte fails here, before deserialization.
            CheckAnswer(rx, 9 + (17 * numberSerializedMessages));

            for (int i = 0; i < numberSerializedMessages; i++)
            {
                // Message i starts at 9 + 17 * i, so the second message begins at offset 26.
                messages.Add(CanMessage.Deserialize(rx, 9 + (17 * i)));
            }
        }

        public static void ControlCanStreaming(byte controller, CanController canController, bool enable, bool streamAll)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // One flag byte carries everything: bit 4 selects CAN2 onboard, bit 7 streams all
            // messages and bit 6 is set only when enable is true. For example, CAN2 onboard with
            // enable and streamAll gives 0xD0.
            byte type = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                type |= 0x10;
            }
            if (streamAll)
            {
                type |= 0x80;
            }
            if (enable)
            {
                type |= 0x40;
            }

            CheckControllerIndex(controller);

            tx.Add(0x11);
            tx.Add(type);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void CanConfigureResidualBusObject(byte controller, CanResidualBusSimulation simulationObject)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0x14 followed by the serialized residual bus object, with a status-only
            // reply.
            tx.Add(0x14);
            tx.AddRange(CanResidualBusSimulation.Serialize(simulationObject));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        /// <summary>
        /// Per-object run states for the residual bus (command 0x15). resetCan sets both reset
        /// bits, so passing true together with any run state is rejected by CanSetRunStateObject.
        /// </summary>
        public static void CanSetRunStateResidualBus(byte controller, bool resetCan, params CanObjectRunState[] runStates)
        {
            CanSetRunStateObject(controller, 0x15, resetCan, resetCan, false, false, false, false, runStates);
        }

        /// <summary>
        /// Global form: resetAllTimings sets both reset bits, and enableAll chooses either both
        /// enable bits or both disable bits. The type byte is therefore never zero and no objects
        /// are sent. For example, true and true give 0x80 | 0x40 | 0x08 | 0x02 = 0xCA.
        /// </summary>
        public static void CanSetRunStateResidualBus(byte controller, bool resetAllTimings, bool enableAll)
        {
            CanSetRunStateObject(controller, 0x15, resetAllTimings, resetAllTimings, enableAll, !enableAll, enableAll, !enableAll);
        }

        /// <summary>
        /// Shared builder for run-state commands 0x15, 0x17 and 0x20. The payload is the command, a
        /// type byte, the object count, then each serialized run state. Type bits are 0x80 reset
        /// CAN1, 0x40 reset CAN2, 0x08/0x04 enable/disable CAN1 and 0x02/0x01 enable/disable CAN2.
        /// </summary>
        private static void CanSetRunStateObject(byte controller, byte command, bool resetCan1, bool resetCan2, bool enableCan1, bool disableCan1, bool enableCan2, bool disableCan2, params CanObjectRunState[] runStates)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            byte type = 0;

            if (resetCan1)
            {
                type |= 0x80;
            }
            if (resetCan2)
            {
                type |= 0x40;
            }
            if (enableCan1)
            {
                type |= 0x08;
            }
            if (disableCan1)
            {
                type |= 0x04;
            }
            if (enableCan2)
            {
                type |= 0x02;
            }
            if (disableCan2)
            {
                type |= 0x01;
            }

            int numberObjects = runStates.Length;

            // The count travels in a single byte, so at most 255 run states fit in one call.
            if (numberObjects > 0xFF)
            {
                Error.Throw(Source, "Number of objects is limited to 255.");
            }

            // Global flags and per-object states exclude each other, so a non-zero type byte with
            // any object is rejected. Both empty sends type 0 and count 0.
            if (type > 0 && numberObjects > 0)
            {
                Error.Throw(Source, "Cannot apply global states as well as specific states at one time.");
            }

            CheckControllerIndex(controller);

            tx.Add(command);
            tx.Add(type);
            tx.Add((byte)numberObjects);

            foreach (CanObjectRunState runState in runStates)
            {
                tx.AddRange(CanObjectRunState.Serialize(runState));
            }

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void CanConfigureMessageCounterObject(byte controller, CanMessageCounter counterObject)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x16);
            tx.AddRange(CanMessageCounter.Serialize(counterObject));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void CanSetRunStateMessageCounter(byte controller, bool resetAllTimings, params CanObjectRunState[] runStates)
        {
            // Same shape as the residual bus form, but with command 0x17 for message counters.
            CanSetRunStateObject(controller, 0x17, resetAllTimings, resetAllTimings, false, false, false, false, runStates);
        }

        public static void CanSetRunStateMessageCounter(byte controller, bool resetAllValues, bool enableAll)
        {
            // The flag named resetAllValues drives the same two reset bits that resetAllTimings
            // drives in the residual bus form.
            CanSetRunStateObject(controller, 0x17, resetAllValues, resetAllValues, enableAll, !enableAll, enableAll, !enableAll);
        }

        public static void CanReadMessageCounter(byte controller, CanController canController, byte objectIndex, out bool objectEnabled, out uint counterValue, out CanMessage lastMessage)
        {
            // Looks up a counter object by index, with the extended-ID flag false and the ID 0,
            // both unused in index mode.
            CanReadMessageCounter(controller, canController, false, objectIndex, false, 0, out objectEnabled, out counterValue, out lastMessage);
        }

        public static void CanReadMessageCounter(byte controller, CanController canController, bool isExtendedId, uint id, out bool objectEnabled, out uint counterValue, out CanMessage lastMessage)
        {
            // Looks up a counter object by CAN ID instead of by index. objectIndex is passed as 0
            // and not sent, because bit 6 selects the ID form.
            CanReadMessageCounter(controller, canController, true, 0, isExtendedId, id, out objectEnabled, out counterValue, out lastMessage);
        }

        /// <summary>
        /// The reply is 23 bytes: status, enabled flag, the counter as a big-endian u32 at offset
        /// 2, and the last message deserialized from offset 6. That message takes 17 bytes, the
        /// per-message size ReadCanMessages also uses.
        /// </summary>
        private static void CanReadMessageCounter(byte controller, CanController canController, bool useIdInsteadIndex, byte objectIndex, bool isExtendedId, uint id, out bool objectEnabled, out uint counterValue, out CanMessage lastMessage)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            byte type = 0;

            if (isExtendedId)
            {
                type |= 0x80;
            }
            if (useIdInsteadIndex)
            {
                type |= 0x40;
            }
            if (canController == CanController.Can2Onboard)
            {
                type |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0x18);
            tx.Add(type);

            // The four bytes after the type byte hold the big-endian ID in ID mode. In index mode
            // they hold three zero bytes and then the index, for example 00 00 00 05 for index 5.
            // The request length is the same either way.
            if (useIdInsteadIndex)
            {
                tx.AddRange(BigEndianBitConverter.GetBytes(id));
            }
            else
            {
                tx.Add(0x00);
                tx.Add(0x00);
                tx.Add(0x00);
                tx.Add(objectIndex);
            }

            SendReceiveRaw(false, controller, tx, out rx);

            CheckAnswer(rx);
            CheckAnswer(rx, 23);

            objectEnabled = rx[1] > 0;
            counterValue = BigEndianBitConverter.ToUInt32(rx, 2);
            lastMessage = CanMessage.Deserialize(rx, 6);
        }

        public static void CanConfigureRepeaterObject(byte controller, CanRepeater repeaterObject)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0x19 followed by the serialized repeater object, with a status-only reply.
            tx.Add(0x19);
            tx.AddRange(CanRepeater.Serialize(repeaterObject));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void CanSetRunStateRepeater(byte controller, params CanObjectRunState[] runStates)
        {
            // Repeater run states (command 0x20) never set reset flags, so only per-object states
            // go out here.
            CanSetRunStateObject(controller, 0x20, false, false, false, false, false, false, runStates);
        }

        public static void CanSetRunStateRepeater(byte controller, bool enableAll)
        {
            // Enables or disables all repeater objects on both CAN controllers at once; the type
            // byte is either 0x0A or 0x05.
            CanSetRunStateObject(controller, 0x20, false, false, enableAll, !enableAll, enableAll, !enableAll);
        }

        public static void CanConfigureMessageManipulationObject(byte controller, CanMessageManipulation manipulationObject)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0x21 followed by the serialized manipulation object, with a status-only
            // reply.
            tx.Add(0x21);
            tx.AddRange(CanMessageManipulation.Serialize(manipulationObject));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void WriteConfiguration(byte controller, ConfigurationData configuration)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0xDA followed by the ConfigurationData.Serialize output; the reply is only
            // the status.
            tx.Add(0xDA);
            tx.AddRange(ConfigurationData.Serialize(configuration));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void ReadConfiguration(byte controller, out ConfigurationData configuration)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xDB);
            SendReceiveRaw(false, controller, tx, out rx);
            // The reply must be exactly 0xB5 (181) bytes: the status plus 180 bytes handed to
            // ConfigurationData.Deserialize.
            CheckAnswer(rx, 0xB5);

            configuration = ConfigurationData.Deserialize(rx.Skip(1).ToArray());
        }

        public static void ConfigureGpio(byte controller, IoPin ioPin, IoMode ioMode)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            // The payload is 0x80 followed by the pin and mode codes, each cast directly to one
            // byte.
            tx.Add(0x80);
            tx.Add((byte)ioPin);
            tx.Add((byte)ioMode);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 0x01);
        }

        public static void WriteGpioOutputBit(byte controller, IoPin ioPin, bool value)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            tx.Add(0x81);
            tx.Add((byte)ioPin);
            // 0x01 drives the pin high and 0x00 drives it low.
            tx.Add((byte)(value ? 0x01 : 0x00));

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 0x01);
        }

        public static void ReadGpioInputBit(byte controller, IoPin ioPin, out bool value)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            tx.Add(0x82);
            tx.Add((byte)ioPin);

            SendReceiveRaw(false, controller, tx, out rx);
            // The reply is the status plus one byte, and any non-zero value reads as true.
            CheckAnswer(rx, 0x02);

            value = rx[1] > 0;
        }

        /// <summary>
        /// Reply layout: status, license byte count at offset 1, text length at offset 2, then the
        /// license bytes followed by the text.
        /// </summary>
        public static void ReadLicenseInformation(byte controller, out byte[] licenseBytes, out string licenseText)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xDC);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx);

            int lengthLicenseBytes = rx[1];
            int lengthLicenseText = rx[2];

            // For example, 16 license bytes and 20 text characters require 3 + 16 + 20 = 39 bytes.
            // Both lengths are single bytes, so each part holds at most 255 bytes.
            CheckAnswer(rx, 0x03 + lengthLicenseBytes + lengthLicenseText);

            licenseBytes = rx.Skip(3).Take(lengthLicenseBytes).ToArray();
            // Encoding.ASCII turns every byte above 0x7F into '?', so non-ASCII characters in the
            // text are not preserved.
            licenseText = System.Text.Encoding.ASCII.GetString(rx.Skip(3 + lengthLicenseBytes).Take(lengthLicenseText).ToArray());
        }

        public static void SetSerialTransceiverState(byte controller, SerialController serialController, bool enable)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // Starts from the code SerialBase.GetControllerIndex returns for the interface and ORs
            // in bit 0 when enabling.
            byte type = SerialBase.GetControllerIndex(serialController);

            if (enable)
            {
                type |= 0x01;
            }

            CheckControllerIndex(controller);

            tx.Add(0x40);
            tx.Add(type);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void ConfigureSerialInterface(byte controller, SerialController serialController, uint baudrate, SerialWorldLength wordLength, SerialParity parity, SerialStopbit stopBit, bool enableLin)
        {
            // Builds a SerialConfiguration from the separate values and delegates to the overload
            // that takes a configuration object.
            ConfigureSerialInterface(controller, new SerialConfiguration(serialController, baudrate, wordLength, parity, stopBit, enableLin));
        }

        public static void ConfigureSerialInterface(byte controller, SerialConfiguration configuration)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x41);
            // The configuration layout after command 0x41 is whatever
            // SerialConfiguration.Serialize produces.
            tx.AddRange(SerialConfiguration.Serialize(configuration));

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SendSerialData(byte controller, SerialController serialController, byte[] data)
        {
            // At most 64 bytes per call. The payload is 0x42, the serial controller code, the byte
            // count as a big-endian u16, then the data. An empty array still sends a frame with
            // count 0.
            int numberBytes = data.Length;
            int maxBufferSerialTx = 64;

            if (numberBytes > maxBufferSerialTx)
            {
                Error.Throw(Source, "Serial data length is limited to {0} bytes.", numberBytes);
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x42);
            tx.Add(SerialBase.GetControllerIndex(serialController));
            tx.AddRange(BigEndianBitConverter.GetBytes((ushort)numberBytes));
            tx.AddRange(data);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        /// <summary>
        /// The reply header has the same shape as in ReadCanMessages: overflow at offset 1, then
        /// requested, serialized and remaining counts as big-endian u16 at offsets 3, 5 and 7. The
        /// payload starts at offset 9, and byte 2 is not read.
        /// </summary>
        public static void ReadSerialData(byte controller, SerialController serialController, ushort numberRequestedBytes, out byte overflow, out int numberRequestedBytesOut, out int numberSerializedBytes, out int numberRemainingBytes, out byte[] data)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x43);
            tx.Add(SerialBase.GetControllerIndex(serialController));
            tx.AddRange(BigEndianBitConverter.GetBytes(numberRequestedBytes));

            byte[] rx;
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx);

            overflow = rx[1];
            numberRequestedBytesOut = BigEndianBitConverter.ToUInt16(rx, 3);
            numberSerializedBytes = BigEndianBitConverter.ToUInt16(rx, 5);
            numberRemainingBytes = BigEndianBitConverter.ToUInt16(rx, 7);

            // For example, 10 serialized bytes require a 19-byte reply. Because of the exact
            // check, data is then exactly those 10 bytes.
            CheckAnswer(rx, 9 + numberSerializedBytes);

            data = rx.Skip(9).ToArray();
        }

        public static void ConfigureSerialRepeater(byte controller, byte objectIndex, SerialController serialController, uint options, byte[] expectedData, byte[] mask, byte[] echo)
        {
            // Builds the repeater object from its parts, sets Options through an object
            // initializer and delegates.
            ConfigureSerialRepeater(controller, new SerialRepeater(objectIndex, serialController, expectedData, mask, echo) { Options = options });
        }

        public static void ConfigureSerialRepeater(byte controller, SerialRepeater repeaterObject)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0x44 followed by the SerialRepeater.Serialize output.
            tx.Add(0x44);
            tx.AddRange(SerialRepeater.Serialize(repeaterObject));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetRunStateSerialRepeater(byte controller, bool enableAll)
        {
            // Exactly one of the two masks is filled, so all serial repeater objects are either
            // enabled or disabled, and no per-object states are sent.
            SerialSetRunStateRepeater(controller, enableAll, !enableAll);
        }

        public static void SerialSetRunStateRepeater(byte controller, bool enableAll, bool disableAll, params SerialObjectRunState[] runStates)
        {
            // The payload is 0x45, an enable mask, a disable mask, the object count, then each
            // serialized run state. enableAll or disableAll fills the low five bits (0x1F) of its
            // mask. Unlike the CAN builder, this one does not reject global masks combined with
            // per-object states, and it sets both masks when both flags are true.
            int numberObjects = runStates.Length;
            int maxNumberRepeaterObject = 0xFF;

            if (numberObjects > maxNumberRepeaterObject)
            {
                Error.Throw(Source, "Number of objects is limited to {0}.", maxNumberRepeaterObject);
            }

            byte enable = 0x00;
            byte disable = 0x00;

            if (enableAll)
            {
                enable |= 0x1F;
            }
            if (disableAll)
            {
                disable |= 0x1F;
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x45);
            tx.Add(enable);
            tx.Add(disable);
            tx.Add((byte)numberObjects);

            foreach (SerialObjectRunState runState in runStates)
            {
                tx.AddRange(SerialObjectRunState.Serialize(runState));
            }

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SerialSetSchedulerTable(byte controller, SerialController serialController, byte tableIndex, List<SerialSchedulerMessage> messages)
        {
            // Writes up to 64 messages into one scheduler table. A single byte from
            // SerialBase.GetControllerAndTableIndex carries the interface and table, followed by
            // the message count as one byte and each serialized message.
            int numberMessages = messages.Count;
            int maxBufferSchedulerTx = 64;

            if (numberMessages > maxBufferSchedulerTx)
            {
                Error.Throw(Source, "Serial data length is limited to {0} bytes.", numberMessages);
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x46);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add((byte)numberMessages);

            foreach (SerialSchedulerMessage message in messages)
            {
                tx.AddRange(SerialSchedulerMessage.Serialize(message));
            }

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SerialSetSchedulerTableAndState(byte controller, SerialController serialController, byte tableIndex, SerialSchedulerState state)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0x47 with the combined interface/table byte and the scheduler state as one
            // byte.
            tx.Add(0x47);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add((byte)state);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        // To be used in realtime, so no logging.
        public static void SerialSchedulerModifyMessage(byte controller, SerialController serialController, byte tableIndex, byte messageIndex, SerialSchedulerMessage message)
        {
            // Replaces the entry at messageIndex in one table. It uses the same serializer as
            // SerialSetSchedulerTable, so the entry format matches a full table write.
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x48);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add(messageIndex);
            tx.AddRange(SerialSchedulerMessage.Serialize(message));

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        // To be used in realtime, so no logging.
        public static void SerialSchedulerReadMessage(byte controller, SerialController serialController, byte tableIndex, byte messageIndex, out bool newData, out byte bytesRequested, out byte[] data)
        {
            // The reply is status, new-data flag, requested byte count, serialized byte count,
            // then that many data bytes from offset 4.
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0x49);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add(messageIndex);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx);

            newData = rx[1] > 0;
            bytesRequested = rx[2];
            byte bytesSerialized = rx[3];

            // For example, 6 serialized bytes require exactly a 10-byte reply.
            CheckAnswer(rx, 4 + bytesSerialized);

            data = rx.Skip(4).Take(bytesSerialized).ToArray();
        }

        public static void WriteScratchpad(byte controller, byte[] data)
        {
            // Data must fit one 2048-byte page and be whole 32-bit words: 2048 bytes send a count
            // of 512, and 2052 bytes are rejected. The payload is 0xC0, the word count as a
            // big-endian u16, then the data.
            int lengthBytes = data.Length;
            if (lengthBytes > EepromPageSize)
            {
                Error.Throw(Source, "Requested EEPROM data length to write exceeds page size.");
            }

            if (lengthBytes % 4 > 0)
            {
                Error.Throw(Source, "EEPROM data length must be a multiple of 4.");
            }

            ushort numberU32 = (ushort)(lengthBytes / 4);
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xC0);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
            tx.AddRange(data);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void ReadScratchpad(byte controller, int numberU32Words, out byte[] data)
        {
            // The page limit is checked in bytes, so at most 512 words can be requested. The reply
            // is the status followed by 4 bytes per word.
            if (numberU32Words * 4 > EepromPageSize)
            {
                Error.Throw(Source, "Requested EEPROM data length to read exceeds page size.");
            }

            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xC1);
            tx.AddRange(BigEndianBitConverter.GetBytes((ushort)numberU32Words));

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1 + (4 * numberU32Words));

            data = rx.Skip(1).ToArray();
        }

        /// <summary>
        /// The reply is 15 bytes: status, a big-endian u16 counter at offset 1, then three
        /// big-endian u32 values at offsets 3, 7 and 11. These are used as two timer readings and
        /// the timer's maximum value.
        /// </summary>
        public static void GetCpuLoad(byte controller, out int counter, out int percent, out decimal mainLoopDuration)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xCD);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1 + 2 + (3 * 4));

            counter = BigEndianBitConverter.ToUInt16(rx, 1);
            uint t1 = BigEndianBitConverter.ToUInt32(rx, 1 + 2);
            uint t2 = BigEndianBitConverter.ToUInt32(rx, 1 + 2 + 4);
            uint maxU32 = BigEndianBitConverter.ToUInt32(rx, 1 + 2 + (2 * 4));
            int numberTasks = 2739;
            // Integer arithmetic with the fixed divisor 2739: counter 1369 gives 136900 / 2739 =
            // 49, so percent is 51. A counter above 2739 pushes duration past 100 and makes
            // percent negative.
            int duration = (100 * counter) / numberTasks;

            percent = (100 - duration);

            uint diff;
            // When t1 is not greater than t2, the timer is treated as wrapped: maxU32 1000, t2 900
            // and t1 100 give 1000 + 1 - 900 + 100 = 201 ticks. Equal readings take this branch
            // and give maxU32 + 1, which becomes 0 for 0xFFFFFFFF because uint arithmetic wraps in
            // the default unchecked context.
            if (t1 > t2)
            {
                diff = t1 - t2;
            }
            else
            {
                diff = maxU32 + 1 - t2 + t1;
            }

            // For the PIC32MX675 the peripheral clock is 72 MHz (not CPU clock).
            mainLoopDuration = diff * (1M / 72000000M); // [s]
        }

        public static void SetInterruptLineHost2Uc(byte controller, Host2UcFunction function)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0xC3 with the host-to-controller function code as one byte.
            tx.Add(0xC3);
            tx.Add((byte)function);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetInterruptLineUc2HostNone(byte controller)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Command 0xC4 with subcode 0x00. The two methods below use the same command with
            // subcodes 0x01 and 0x02.
            tx.Add(0xC4);
            tx.Add(0x00);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetInterruptLineUc2HostErrorDetected(byte controller)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xC4);
            tx.Add(0x01);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetInterruptLineUc2HostNumberCanMessagesHit(byte controller, CanController canController, bool isEnabled, bool isExtendedId, uint id, ushort numberMessages)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // Subcode 0x02 adds a type byte (bit 7 extended ID, bit 6 enabled, bit 4 CAN2
            // onboard), the ID as a big-endian u32 and the count as a big-endian u16. The payload
            // totals 9 bytes.
            byte type = 0x00;

            if (isExtendedId)
            {
                type |= 0x80;
            }
            if (isEnabled)
            {
                type |= 0x40;
            }
            if (canController == CanController.Can2Onboard)
            {
                type |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0xC4);
            tx.Add(0x02);

            tx.Add(type);
            tx.AddRange(BigEndianBitConverter.GetBytes(id));
            tx.AddRange(BigEndianBitConverter.GetBytes(numberMessages));


            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Echo test: sends number bytes after 0xD1 and expects status 0xA0 followed by each byte
        /// inverted as 0xFF minus the sent value, so 0x05 must come back as 0xFA. CompareArrays
        /// takes the place of CheckAnswer here, so a bad status shows up as a length or data
        /// mismatch.
        /// </summary>
        public static void Mirror(byte controller, int number, bool random)
        {
            Random randomNumber = new Random();
            List<byte> tx = new List<byte>();
            byte[] expectedRx = new byte[1 + number];

            CheckControllerIndex(controller);

            tx.Add(0xD1);
            expectedRx[0] = 0xA0;

            byte[] rx;
            for (int i = 0; i < number; i++)
            {
                // With random false the payload counts 0, 1, 2 and so on, truncated to a byte, so
                // i = 256 sends 0 again. Random.Next(0, 256) covers all byte values.
                byte txValue = random ? (byte)(randomNumber.Next(0, 256)) : (byte)i;
                tx.Add(txValue);
                expectedRx[1 + i] = (byte)(0xFF - txValue);
            }

            SendReceiveRaw(false, controller, tx, out rx);

            CompareArrays(expectedRx, rx);
        }

        /// <summary>
        /// The reply is 13 bytes: status, then the tick counter and status word as big-endian u32
        /// at offsets 1 and 5. Four single bytes follow for firmware major, minor, compatibility
        /// and hardware version. clearStatus goes out as 0x01 or 0x00.
        /// </summary>
        public static void ReadSystemInfo(byte controller, bool clearStatus, out uint sysTickCounter, out uint status, out byte firmwareMajor, out byte firmwareMinor, out byte compatibility, out byte hardwareVersion)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xD2);
            tx.Add(clearStatus ? (byte)0x01 : (byte)0x00);
            SendReceiveRaw(false, controller, tx, out rx);

            CheckAnswer(rx, 13);

            sysTickCounter = BigEndianBitConverter.ToUInt32(rx, 1);
            status = BigEndianBitConverter.ToUInt32(rx, 5);
            firmwareMajor = rx[9];
            firmwareMinor = rx[10];
            compatibility = rx[11];
            hardwareVersion = rx[12];
        }
        /// <summary>
        /// The reply must be 29 bytes: the status plus 14 big-endian u16 values, each paired with a
        /// fixed label by its position.
        /// </summary>
        public static void ReadBufferSizes(byte controller, out List<BufferSize> buffers)
        {
            buffers = new List<BufferSize>();
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            tx.Add(0xD3);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1 + (14 * 2));

            int bufferCounter = rx.Length;
            int count = 0;
            int index = 1; // ignore protcol status byte
            string name = string.Empty;

            // Walks the reply two bytes at a time from offset 1, and count picks the label for
            // each position: count 0 reads offset 1 and count 2 reads offset 5.
            while (index < bufferCounter)
            {
                switch (count)
                {
                    case 0:
                        name = "Host communication            (both directions)    (bytes)   ";
                        break;
                    case 1:
                        name = "Log                                              (entries) ";
                        break;
                    case 2:
                        name = "CAN TX                        (per CAN controller) (messages)";
                        break;
                    case 3:
                        name = "CAN RX                        (per CAN controller) (messages)";
                        break;
                    case 4:
                        name = "CAN streaming                 (per CAN controller) (messages)";
                        break;
                    case 5:
                        name = "CAN residual bus simulation   (per CAN controller) (objects) ";
                        break;
                    case 6:
                        name = "CAN message counter           (per CAN controller) (objects) ";
                        break;
                    case 7:
                        name = "CAN repeater                  (per CAN controller) (objects) ";
                        break;
                    case 8:
                        name = "CAN message manipulation      (per CAN controller) (objects) ";
                        break;
                    case 9:
                        name = "Serial (both directions)      (per interface)      (bytes)   ";
                        break;
                    case 10:
                        name = "Serial reapeater              (per interface)      (objects) ";
                        break;
                    case 11:
                        name = "Serial scheduler tables       (per interface)      (objects) ";
                        break;
                    case 12:
                        name = "Serial scheduler message      (per table)          (objects) ";
                        break;
                    case 13:
                        name = "Serial scheduler message size (per message)        (bytes) ";
                        break;
                    default:
                        Error.Throw(Source, "Unkown buffer index detected.");
                        break;
                }

                int value = BigEndianBitConverter.ToUInt16(rx, index);
                index += 2;
                count++;

                buffers.Add(new BufferSize(name, value));
            }
        }

        public static void ChangeSpiSpeed(byte controller, SpiPrescaler prescaler)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            // The prescaler's enum value is sent as a big-endian u16 after 0xD4.
            ushort prescalerAsU16 = (ushort)prescaler;

            CheckControllerIndex(controller);

            tx.Add(0xD4);
            tx.AddRange(BigEndianBitConverter.GetBytes(prescalerAsU16));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        /// <summary>
        /// Reply layout: status, log-full flag, entry count, then 6 bytes per entry (active flag,
        /// big-endian u32 timestamp, error bit number). Only active entries are returned, each with
        /// its text from GetStatusErrorText.
        /// </summary>
        public static void ReadLog(byte controller, bool clearStatus, out bool logFull, out List<Log> log)
        {
            log = new List<Log>();

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD5);
            tx.Add(clearStatus ? (byte)0x01 : (byte)0x00);
            byte[] rx;
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx);

            int index = 3;
            int count = rx.Length;
            logFull = rx[1] > 0;
            // For example, 4 entries need 3 + 24 = 27 bytes. The exact check lets the loop below
            // step through whole 6-byte entries up to the end of the array.
            CheckAnswer(rx, 3 + (6 * rx[2]));

            while (index < count)
            {
                bool isActive = rx[index++] > 0;
                uint tsLogger = BigEndianBitConverter.ToUInt32(rx, index);
                index += 4;
                byte error = rx[index++];

                if (isActive)
                {
                    log.Add(new Log(tsLogger, error, GetStatusErrorText(error)));
                }
            }
        }

        /// <summary>
        /// Builds a big-endian u16 of clear flags: bits 0 and 1 for the two CAN controllers, bits 2
        /// to 6 for serial interfaces 1 to 5, and bit 15 for a complete reset. For example,
        /// resetCan2 and resetSerial1 give 0x0006.
        /// </summary>
        public static void Reset(byte controller, bool completeReset, bool resetCan1, bool resetCan2, bool resetSerial1, bool resetSerial2, bool resetSerial3, bool resetSerial4, bool resetSerial5)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;
            ushort clearBuffers = 0x0000;

            if (resetCan1) { clearBuffers |= 0x0001; }
            if (resetCan2) { clearBuffers |= 0x0002; }
            if (resetSerial1) { clearBuffers |= 0x0004; }
            if (resetSerial2) { clearBuffers |= 0x0008; }
            if (resetSerial3) { clearBuffers |= 0x0010; }
            if (resetSerial4) { clearBuffers |= 0x0020; }
            if (resetSerial5) { clearBuffers |= 0x0040; }

            // A complete reset cannot be combined with any clear flag. With no flags and
            // completeReset false, the frame still goes out carrying 0x0000.
            if (clearBuffers > 0)
            {
                if (completeReset)
                {
                    Error.Throw(Source, "A controller reset cannot be performed if other components should be cleared too.");
                }
            }

            if (completeReset)
            {
                clearBuffers |= 0x8000;
            }

            CheckControllerIndex(controller);

            tx.Add(0xD6);
            tx.AddRange(BigEndianBitConverter.GetBytes(clearBuffers));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetLedFunction(byte controller, GreenLedFunction functionGreen, OrangeLedFunction functionOrange)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Both LED function codes follow 0xD7 as single bytes.
            tx.Add(0xD7);
            tx.Add((byte)functionGreen);
            tx.Add((byte)functionOrange);

            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void LogToCan(byte controller)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // The payload is only the command byte, and the reply is only the status.
            tx.Add(0xD8);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 1);
        }

        public static void SetTimeout(byte controller, ushort timeoutMs, out ushort previousTimeout)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Sends the new timeout in milliseconds as a big-endian u16 and reads the previous
            // value from bytes 1 and 2 of the 3-byte reply.
            tx.Add(0xD9);
            tx.AddRange(BigEndianBitConverter.GetBytes(timeoutMs));
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx, 3);

            previousTimeout = BigEndianBitConverter.ToUInt16(rx, 1);
        }
        public static void Debug(byte controller, byte parameter, out byte[] dataOut)
        {
            List<byte> tx = new List<byte>();
            byte[] rx;

            CheckControllerIndex(controller);

            // Sends one parameter byte after 0xF0 and returns everything after the status. Only
            // the status is checked, so dataOut may be empty.
            tx.Add(0xF0);
            tx.Add(parameter);
            SendReceiveRaw(false, controller, tx, out rx);
            CheckAnswer(rx);

            dataOut = rx.Skip(1).ToArray();
        }

        // </CmdDef>

        private static void CompareArrays(byte[] expected, byte[] actual)
        {
            // Checks the lengths first. When the answer has exactly one byte, its value is added
            // to the message as a status, which is how an error reply to Mirror appears.
            int lengthExpected = expected.Length;
            int lengthActual = actual.Length;

            if (lengthExpected != lengthActual)
            {
                string statusText = string.Empty;
                if (lengthActual == 1)
                {
                    statusText = string.Format(" (status 0x{0:X2})", actual[0]);
                }

                Error.Throw(Source, "List length mismatch (a={0} b={1}){2}.", lengthExpected, lengthActual, statusText);
            }

            // Reports only the first index at which the arrays differ.
            for (int i = 0; i < lengthExpected; i++)
            {
                if (expected[i] != actual[i])
                {
                    Error.Throw(Source, "List data mismatch at index {0}.", i);
                }
            }
        }

        /// <summary>
        /// Maps a log error bit number to text. Unlisted numbers, such as 6, give a message naming
        /// the bit.
        /// </summary>
        private static string GetStatusErrorText(byte bit)
        {
            switch (bit)
            {
                case 0:
                    return "SPI TX overflow";
                case 1:
                    return "SPI RX overflow";
                case 2:
                    return "Command TX overflow";
                case 3:
                    return "Log buffer full";
                case 4:
                    return "CAN buffer full";
                case 5:
                    return "Serial FIFO full";
                case 7:
                    return "Generic FIFO full";
                case 8:
                    return "SPI busy";
                case 9:
                    return "Generic communication error";
                case 24:
                    return "CAN controller index out of range";
                case 25:
                    return "Serial controller index out of range";
                case 31:
                    return "Assert failed";
                default:
                    return string.Format("No entry found for bit {0}.", bit);
            }
        }
    }
}
