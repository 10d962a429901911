/*
 * Holds the line settings of one serial controller and packs them into eight bytes: the controller
 * byte from SerialBase, the baud rate as four big-endian bytes, then the word length, a parity
 * code, a stop-bit code and a LIN flag of 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    [Serializable()]
    public class SerialConfiguration
    {
        public SerialController Controller;
        public uint Baudrate;
        public SerialWorldLength WordLength;
        public SerialParity Parity;
        public SerialStopbit StopBit;
        public bool EnableLinMode;

        public SerialConfiguration()
        {
        }
        public SerialConfiguration(
            SerialController controller,
            uint baudrate,
            SerialWorldLength wordLength,
            SerialParity parity,
            SerialStopbit stopBit,
            bool enableLinMode)
        {
            this.Controller = controller;
            this.Baudrate = baudrate;
            this.WordLength = wordLength;
            this.Parity = parity;
            this.StopBit = stopBit;
            this.EnableLinMode = enableLinMode;
        }

        public static byte[] Serialize(
            SerialConfiguration configuration)
        {
            // Any word length other than Bit8 is sent as 9.
            int word = (configuration.WordLength == SerialWorldLength.Bit8 ? 8 : 9);

            // Parity codes are 111 for Odd and 101 for Even; every other Parity value keeps 110.
            int par = 110;
            if (configuration.Parity == SerialParity.Odd)
            {
                par = 111;
            }
            else if (configuration.Parity == SerialParity.Even)
            {
                par = 101;
            }

            // The stop code is the stop-bit count times ten, e.g. 1.5 bits gives 15 and 0.5 bits
            // gives 5; any value not listed in the switch keeps the default of 10.
            int stop = 10;
            switch (configuration.StopBit)
            {
                case SerialStopbit.Bit05:
                    {
                        stop = 5;
                        break;
                    }
                case SerialStopbit.Bit15:
                    {
                        stop = 15;
                        break;
                    }
                case SerialStopbit.Bit2:
                    {
                        stop = 20;
                        break;
                    }
            }

            List<byte> userData = new List<byte>();
            // The controller number sits in the upper nibble of this byte; a controller outside
            // Serial1 to Serial5 is reported through Error.Throw inside GetControllerIndex.
            userData.Add(SerialBase.GetControllerIndex(configuration.Controller));
            userData.AddRange(BigEndianBitConverter.GetBytes(configuration.Baudrate));
            userData.Add((byte)word);
            userData.Add((byte)par);
            userData.Add((byte)stop);
            userData.Add(configuration.EnableLinMode ? (byte)1 : (byte)0);
            return userData.ToArray();
        }
    }
}
