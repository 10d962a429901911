/*
 * Holds a serial repeater object that compares received data under a mask and answers with an
 * echo, and packs it as a variable-length record. The header is the object index, the controller
 * byte, the compare length, the echo length and the four-byte big-endian Options, followed by the
 * mask, the expected data and the echo with no padding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class SerialRepeater
    {
        public byte ObjectIndex;
        public SerialController Controller;
        public uint Options;
        [XmlElement(DataType = "hexBinary")]
        public byte[] ExpectedData;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Mask;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Echo;

        private static string Source = "SerialRepeater";

        public SerialRepeater()
        {
        }
        public SerialRepeater(
            byte objectIndex,
            SerialController controller,
            byte[] expectedData,
            byte[] mask,
            byte[] echo)
        {
            this.ObjectIndex = objectIndex;
            this.Controller = controller;
            // This constructor sets Options to 0; the parameterless one leaves it at the uint
            // default, which is also 0.
            this.Options = 0;
            this.ExpectedData = expectedData;
            this.Mask = mask;
            this.Echo = echo;
        }

        public static byte[] Serialize(
            SerialRepeater serialRepeaterObject)
        {
            int lrcExpected = serialRepeaterObject.ExpectedData.Length;
            int lrcMask = serialRepeaterObject.Mask.Length;
            int lrcEcho = serialRepeaterObject.Echo.Length;
            int maxSerialDataElements = 255;

            // One length byte covers both mask and expected data, so their lengths must match.
            if (lrcExpected != lrcMask)
            {
                Error.Throw(Source, "Length of expected data and length of mask must be identical.");
            }
            // The limit of 255 keeps each length within its single byte.
            if ((lrcExpected > maxSerialDataElements) || (lrcEcho > maxSerialDataElements))
            {
                Error.Throw(Source, "Serial data length is limited to {0} bytes.", maxSerialDataElements);
            }

            List<byte> userData = new List<byte>();
            userData.Add(serialRepeaterObject.ObjectIndex);
            userData.Add(SerialBase.GetControllerIndex(serialRepeaterObject.Controller));
            userData.Add((byte)lrcExpected);
            userData.Add((byte)lrcEcho);
            userData.AddRange(BigEndianBitConverter.GetBytes(serialRepeaterObject.Options));
            // The mask is written before ExpectedData; e.g. 3 compare bytes and 2 echo bytes give
            // 8 + 3 + 3 + 2 = 16 bytes.
            userData.AddRange(serialRepeaterObject.Mask);
            userData.AddRange(serialRepeaterObject.ExpectedData);
            userData.AddRange(serialRepeaterObject.Echo);
            return userData.ToArray();
        }
    }
}
