/*
 * Holds one CAN message counter object and packs it into six bytes: the object index, a mode byte
 * and the four-byte big-endian Id. In the mode byte 0x80 marks an extended Id and 0x10 selects the
 * Can2Onboard controller; any other controller leaves that bit clear.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public class CanMessageCounter
    {
        public byte ObjectIndex;
        public CanController Controller;
        public bool IsExtendedId;
        public uint Id;

        public CanMessageCounter()
        {
        }

        public CanMessageCounter(
            byte objectIndex,
            CanController canController,
            bool isExtendedId,
            uint id)
        {
            this.ObjectIndex = objectIndex;
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
        }

        public static byte[] Serialize(
            CanMessageCounter counterObject)
        {
            List<byte> userData = new List<byte>();
            // Example: an extended Id on Can2Onboard gives 0x80 | 0x10 = 0x90, while a standard Id
            // on another controller gives 0x00.
            byte mode = 0;
            if (counterObject.IsExtendedId)
            {
                mode |= 0x80;
            }
            if (counterObject.Controller == CanController.Can2Onboard)
            {
                mode |= 0x10;
            }
            userData.Add(counterObject.ObjectIndex);
            userData.Add(mode);
            userData.AddRange(BigEndianBitConverter.GetBytes(counterObject.Id));
            return userData.ToArray();
        }
    }
}
