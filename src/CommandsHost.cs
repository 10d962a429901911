/*
 * Static wrappers for host commands. Each one builds a request payload, calls
 * Communication.SendReceive or SendReceiveAck with a command name and, for replies, checks the
 * length against a four-byte big-endian count header before decoding. CheckRxLength ties the
 * header count to the total length through an element size, while CheckRxLengthRaw only compares
 * the total with a fixed size. The SPI send commands share one request layout: a controller byte,
 * a four-byte big-endian length and the raw data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public class CommandsHost
    {
        private const string Source = "CommandsHost";

        public static void GetVersions(
            out string rt,
            out string fpga,
            out string hw,
            out string compatibility)
        {
            byte[] rxUserData;
            Communication.SendReceive("SYS_GetVersion", out rxUserData);
            // Element size 4 means the reply must be 4 + 4 * count bytes; decoding below reads up
            // to offset 19, which needs the 20 bytes that a count of 4 gives.
            CheckRxLength(rxUserData, 4);
            int index = 4; //num
            // C# evaluates the arguments left to right, so the four index++ reads take bytes 4 to
            // 7 in order, e.g. 0x12, 0x34, 0x56, 0x78 formats as 1234-56-78.
            rt = string.Format("{0:X2}{1:X2}-{2:X2}-{3:X2}", rxUserData[index++], rxUserData[index++], rxUserData[index++], rxUserData[index++]);
            // Byte 8 is skipped; bytes 9 to 11 form the fpga version, bytes 12 to 15 the hw value
            // in hex and bytes 16 to 19 the compatibility number in decimal.
            index++; //rt
            fpga = string.Format("{0}.{1}.{2}", rxUserData[index++], rxUserData[index++], rxUserData[index++]);
            hw = string.Format("0x{0:X8}", BigEndianBitConverter.ToUInt32(rxUserData, index));
            index += 4;
            compatibility = string.Format("{0}", BigEndianBitConverter.ToUInt32(rxUserData, index));
        }

        public static void GetTemperatures(
            out List<Temperature> temperatures)
        {
            byte[] rxUserData;
            Communication.SendReceive("SYS_GetTemperature", out rxUserData);
            // The reply must be exactly 112 bytes; the header count is not checked against the
            // records.
            CheckRxLengthRaw(rxUserData, 112);

            int index = 4;// num
            temperatures = new List<Temperature>();

            // Each record is a four-byte label length, that many ASCII bytes, then min, current
            // and max as eight-byte big-endian doubles, so a 6-character label takes 4 + 6 + 24 =
            // 34 bytes.
            while (index < rxUserData.Length)
            {
                int lrc = BigEndianBitConverter.ToInt32(rxUserData, index); index += 4;
                string label = Encoding.ASCII.GetString(rxUserData, index, lrc); index += lrc;
                double min = BigEndianBitConverter.ToDouble(rxUserData, index); index += 8;
                double current = BigEndianBitConverter.ToDouble(rxUserData, index); index += 8;
                double max = BigEndianBitConverter.ToDouble(rxUserData, index); index += 8;
                temperatures.Add(new Temperature(label, min, current, max));
            }
        }

        public static void ConfigureSpi(
            byte controller,
            int frequencyMhz,
            int delayCsNs,
            int delayWordsNs)
        {
            List<byte> userData = new List<byte>();

            // Divider for a 25 ns clock, with the frequency in Hz: 20 MHz gives 1 / (40e6 * 25e-9)
            // = 1; the result must be a whole number that fits in a byte.
            double f = 1.0 / (2.0 * frequencyMhz * 1e6 * 25e-9);
            // The cast truncates, so a fractional divider fails the equality check: 8 MHz gives
            // 2.5, stored as 2 and rejected, and anything above 20 MHz gives less than 1, stored
            // as 0 and rejected.
            byte frequencyDiv2 = (byte)f;
            if (frequencyDiv2 != f)
            {
                Error.Throw(Source, "SPI frequency calculation failed.");
            }
            // Delays are sent as steps of 25 ns beyond a base of 100 ns, e.g. 350 ns gives (350 -
            // 100) / 25 = 10; the division rounds down, so a delay below the base stays negative.
            delayCsNs -= 100;
            delayWordsNs -= 100;
            delayCsNs = (int)Math.Floor(delayCsNs / 25.0);
            delayWordsNs = (int)Math.Floor(delayWordsNs / 25.0);
            // Accepted delays therefore run from 100 ns to 6499 ns, since 6499 gives floor(6399 /
            // 25) = 255.
            if ((delayCsNs < 0) || (delayCsNs > 255) || (delayWordsNs < 0) || (delayWordsNs > 255))
            {
                Error.Throw(Source, "Timing parameters out of range.");
            }

            // The request is ten bytes, and the chip-select delay byte is written into two
            // consecutive positions.
            userData.Add(controller);
            userData.Add(0); //fixed mode
            userData.Add(frequencyDiv2); //auto
            userData.Add((byte)delayCsNs); //auto
            userData.Add((byte)delayCsNs); //auto
            userData.Add((byte)delayWordsNs); //auto
            userData.Add(1); //fixed
            userData.Add(1); //fixed
            userData.Add(1); //fixed
            userData.Add(0); //fixed
            Communication.SendReceiveAck("SPI_Configure", userData.ToArray());
        }

        public static void SendReceiveSpi(
            byte controller,
            List<byte> txUserData,
            out byte[] rxUserData)
        {
            List<byte> userData = new List<byte>();
            // The request is the controller byte, a four-byte big-endian length and the data; a
            // null list fails on Count.
            int lrcTxData = txUserData.Count;
            userData.Add(controller);
            userData.AddRange(BigEndianBitConverter.GetBytes(lrcTxData));
            userData.AddRange(txUserData);
            byte[] temp;
            Communication.SendReceive("SPI_SendReceive", userData.ToArray(), out temp);
            // Size 1 means the reply is a four-byte count followed by exactly that many bytes, and
            // only those bytes are returned.
            CheckRxLength(temp, 1);
            rxUserData = temp.Skip(4).ToArray();
        }

        public static void SendSpiDebug(
            byte controller,
            List<byte> txRaw)
        {
            List<byte> userData = new List<byte>();
            int lrcTxData = txRaw.Count;
            userData.Add(controller);
            userData.AddRange(BigEndianBitConverter.GetBytes(lrcTxData));
            userData.AddRange(txRaw);
            Communication.SendReceiveAck("SPI_Debug_Send", userData.ToArray());
        }
        public static void ReceiveSpiDebug(
            byte controller,
            out byte[] rxRaw)
        {
            // Only the controller byte is sent; the reply is checked and unpacked the same way as
            // in SendReceiveSpi.
            List<byte> userData = new List<byte>();
            userData.Add(controller);
            byte[] temp;
            Communication.SendReceive("SPI_Debug_Receive", userData.ToArray(), out temp);
            CheckRxLength(temp, 1);
            rxRaw = temp.Skip(4).ToArray();
        }

        public static void SetSpiCommandTimeout(
            uint newValueMs,
            out uint oldValueMs)
        {
            List<byte> userData = new List<byte>();
            userData.AddRange(BigEndianBitConverter.GetBytes(newValueMs));
            byte[] rxUserData;
            Communication.SendReceive("SPI_RtTimeout", userData.ToArray(), out rxUserData);
            // Size 0 makes the expected length 4 whatever the header says, so the reply is exactly
            // four bytes, and those same bytes are read as the previous timeout.
            CheckRxLength(rxUserData, 0);
            oldValueMs = BigEndianBitConverter.ToUInt32(rxUserData, 0);
        }

        private static void CheckRxLength(byte[] rxData, int dataSize)
        {
            int lrcRxTotal = rxData.Length;
            if (lrcRxTotal < 4)
            {
                Error.Throw(Source, "Header of user data incomplete.");
            }
            // Example: a header of 3 with dataSize 4 requires 4 + 12 = 16 bytes in total.
            int lrcRxData = dataSize * BigEndianBitConverter.ToInt32(rxData, 0);
            if ((4 + lrcRxData) != lrcRxTotal)
            {
                Error.Throw(Source, "Invalid user data length.");
            }
        }
        /// <summary>
        /// The header value is not read here; only the total length has to equal expectedRaw.
        /// </summary>
        private static void CheckRxLengthRaw(byte[] rxData, int expectedRaw)
        {
            int lrcRxTotal = rxData.Length;
            if (lrcRxTotal < 4)
            {
                Error.Throw(Source, "Header of user data incomplete.");
            }
            if (lrcRxTotal != expectedRaw)
            {
                Error.Throw(Source, "Invalid user data length.");
            }
        }
    }
}
