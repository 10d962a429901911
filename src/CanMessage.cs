/*
 * Holds one CAN frame and converts it to and from a fixed 17-byte record. Serialize packs the id
 * kind, the controller and the data length into the first byte and pads the data. Deserialize
 * unpacks the same layout from any offset, so several records can be read from one buffer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class CanMessage
    {
        public CanController Controller;
        public bool IsExtendedId;
        public uint Id;
        /// <summary>
        /// Both constructors leave it 0; Serialize writes it and Deserialize reads it back from
        /// bytes 5 to 8 of the record.
        /// </summary>
        public uint Timestamp; //receive time
        /// <summary>
        /// XmlSerializer writes these bytes as hex digits instead of base64.
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        private static string Source = "CanMessage";

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances when reading.
        /// </summary>
        public CanMessage()
        {
        }
        public CanMessage(
            CanController controller,
            bool isExtendedId,
            uint id,
            byte[] data)
        {
            this.Controller = controller;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
        }

        /// <summary>
        /// 17 bytes: mode (0x80 extended id, 0x10 onboard second controller, low nibble the data
        /// length), id and timestamp as big-endian uint32, then the data padded with zeros to 8.
        /// </summary>
        public static byte[] Serialize(
            CanMessage message)
        {
            // A null Data throws NullReferenceException here; an empty array is allowed and gives
            // data length 0.
            int dataLrc = message.Data.Length;
            if (dataLrc > 8)
            {
                Error.Throw(Source, "Length of CAN message is limited to 8 bytes.");
            }

            // The length fits in the low nibble because it is at most 8. For example, an extended
            // id on CAN 1 with 3 data bytes gives 0x80 | 3 = 0x83, and a standard id on
            // Can2Onboard with 8 bytes gives 0x18.
            byte mode = (byte)dataLrc;
            if (message.IsExtendedId)
            {
                mode |= 0x80;
            }
            // Only Can2Onboard sets bit 0x10; every other controller value leaves it clear.
            if (message.Controller == CanController.Can2Onboard)
            {
                mode |= 0x10;
            }
            List<byte> userData = new List<byte>();
            userData.Add(mode);
            userData.AddRange(BigEndianBitConverter.GetBytes(message.Id));
            userData.AddRange(BigEndianBitConverter.GetBytes(message.Timestamp));
            userData.AddRange(message.Data);
            // Pads with zeros so the record is always 1 + 4 + 4 + 8 = 17 bytes, whatever the data
            // length.
            for (int i = dataLrc; i < 8; i++)
            {
                userData.Add(0);
            }
            return userData.ToArray();
        }

        /// <summary>
        /// Reads the 17 bytes that Serialize writes, starting at offset.
        /// </summary>
        public static CanMessage Deserialize(
            byte[] data,
            int offset)
        {
            byte mode = data[offset];
            // The data length comes from the low nibble of the mode byte, so the padding is
            // dropped: with mode 0x83, only bytes offset+9 to offset+11 are kept. When bit 0x10 is
            // clear, the controller is Can1External.
            CanMessage message = new CanMessage(
                (mode & 0x10) > 0 ? CanController.Can2Onboard : CanController.Can1External,
                (mode & 0x80) > 0,
                BigEndianBitConverter.ToUInt32(data, offset + 1),
                data.Skip(offset + 9).Take(mode & 0x0F).ToArray());
            // The timestamp is set after construction because the constructor has no timestamp
            // parameter.
            message.Timestamp = BigEndianBitConverter.ToUInt32(data, offset + 5);
            return message;
        }
    }
}
