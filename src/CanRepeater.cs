/*
 * Holds a CAN repeater object, which pairs a received Id with an AND mask, compare data and an
 * echo message, and packs it into a fixed 36-byte record. Serialize checks the three payload
 * lengths and builds a mode byte from the two extended-Id flags and the controller. It then writes
 * the index, the mode, both big-endian Ids, the two lengths and the three payloads, each
 * zero-padded to 8 bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanRepeater
    {
        public byte ObjectIndex;
        public CanController Controller;
        public bool IsExtendedIdRx;
        public bool IsExtendedIdEcho;
        public uint IdRx;
        public uint IdEcho;
        /// <summary>
        /// hexBinary makes XmlSerializer write these byte arrays as hex text.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Mask;
        [XmlElement(DataType = "hexBinary")]
        public byte[] ExpectedData;
        [XmlElement(DataType = "hexBinary")]
        public byte[] Echo;

        private static string Source = "CanRepeater";

        public CanRepeater()
        {
        }
        public CanRepeater(
            byte objectIndex,
            CanController controller,
            bool isExtendedIdRx,
            bool isExtendedIdEcho,
            uint idRx,
            uint idEcho,
            byte[] mask,
            byte[] expectedData,
            byte[] echo)
        {
            this.ObjectIndex = objectIndex;
            this.Controller = controller;
            this.IsExtendedIdRx = isExtendedIdRx;
            this.IsExtendedIdEcho = isExtendedIdEcho;
            this.IdRx = idRx;
            this.IdEcho = idEcho;
            this.Mask = mask;
            this.ExpectedData = expectedData;
            this.Echo = echo;
        }

        public static byte[] Serialize(
            CanRepeater repeaterObject)
        {
            // Mask, ExpectedData and Echo must all be non-null, since each Length is read here.
            int maskLrc = repeaterObject.Mask.Length;
            int expectedLrc = repeaterObject.ExpectedData.Length;
            int echoLrc = repeaterObject.Echo.Length;

            if ((maskLrc > 8) || (expectedLrc > 8) || (echoLrc > 8))
            {
                Error.Throw(Source, "Length of CAN message is limited to 8 bytes.");
            }
            // Only one length byte is sent for mask and compare data, so both must be equal; the
            // echo length is independent.
            if (maskLrc != expectedLrc)
            {
                Error.Throw(Source, "Length of AND mask and compare data must match.");
            }

            List<byte> userData = new List<byte>();

            byte mode = 0;
            // Mode bits are 0x80 for an extended receive Id, 0x40 for an extended echo Id and 0x10
            // for Can2Onboard.
            if (repeaterObject.IsExtendedIdRx)
            {
                mode |= 0x80;
            }
            if (repeaterObject.IsExtendedIdEcho)
            {
                mode |= 0x40;
            }
            if (repeaterObject.Controller == CanController.Can2Onboard)
            {
                mode |= 0x10;
            }
            userData.Add(repeaterObject.ObjectIndex);
            userData.Add(mode);
            userData.AddRange(BigEndianBitConverter.GetBytes(repeaterObject.IdRx));
            userData.AddRange(BigEndianBitConverter.GetBytes(repeaterObject.IdEcho));
            // Example: 3 compare bytes and 5 echo bytes send lengths 3 and 5, then the mask plus 5
            // zeros, the data plus 5 zeros and the echo plus 3 zeros, so the record is always
            // 1+1+4+4+1+1+24 = 36 bytes.
            userData.Add((byte)expectedLrc);
            userData.Add((byte)echoLrc);
            userData.AddRange(repeaterObject.Mask);
            for (int i = maskLrc; i < 8; i++)
            {
                userData.Add(0);
            }
            userData.AddRange(repeaterObject.ExpectedData);
            for (int i = expectedLrc; i < 8; i++)
            {
                userData.Add(0);
            }
            userData.AddRange(repeaterObject.Echo);
            for (int i = echoLrc; i < 8; i++)
            {
                userData.Add(0);
            }

            return userData.ToArray();
        }
    }
}
