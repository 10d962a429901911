/*
 * Packs one entry of a serial scheduler into five header bytes and the transmit data: an options
 * byte with 0x80 for AddSync, Delay as two big-endian bytes, the transmit length, the maximum
 * receive count, then DataTx itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class SerialSchedulerMessage
    {
        public bool AddSync;
        public ushort Delay;
        [XmlElement(DataType = "hexBinary")]
        public byte[] DataTx;
        public byte MaxNumberBytesToReceive;

        private static string Source = "SerialRepeater";

        public SerialSchedulerMessage()
        {
        }
        public SerialSchedulerMessage(
            bool addSync,
            ushort delay,
            byte[] dataTx,
            byte maxNumberBytesReceive)
        {
            this.AddSync = addSync;
            this.Delay = delay;
            this.DataTx = dataTx;
            this.MaxNumberBytesToReceive = maxNumberBytesReceive;
        }

        public static byte[] Serialize(
            SerialSchedulerMessage message)
        {
            byte options = 0;
            // DataTx must be non-null and at most 16 bytes long, so one entry is at most 5 + 16 =
            // 21 bytes.
            int txLength = message.DataTx.Length;
            int maxTxLength = 16;
            if (txLength > maxTxLength)
            {
                Error.Throw(Source, "TX length is limited to {0}.", maxTxLength);
            }
            if (message.AddSync)
            {
                options |= 0x80;
            }
            List<byte> userData = new List<byte>();
            userData.Add(options);
            userData.AddRange(BigEndianBitConverter.GetBytes(message.Delay));
            userData.Add((byte)txLength);
            userData.Add(message.MaxNumberBytesToReceive);
            userData.AddRange(message.DataTx);
            return userData.ToArray();
        }
    }
}
