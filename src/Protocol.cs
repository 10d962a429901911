using System.Collections.Generic;
using System.Linq;

namespace RENDANOR.MesSyII.Lib
{
    public class Protocol
    {
        private const string Source = "Protocol";
        private const byte Signature = 0x55;
        private const byte Version = 0x01;
        // Signature, version and the u16 length before the user data, the u16 CRC after it.
        private const int HeaderLength = 4;
        private const int CrcLength = 2;

        /// <summary>
        /// Layout: signature, protocol version, user data length as big-endian u16, the user data,
        /// then the CRC-16/CCITT-FALSE of every byte before it.
        /// </summary>
        public static List<byte> Build(List<byte> userData)
        {
            List<byte> frame = new List<byte>();
            frame.Add(Signature);
            frame.Add(Version);
            frame.AddRange(BigEndianBitConverter.GetBytes((ushort)userData.Count));
            frame.AddRange(userData);
            frame.AddRange(BigEndianBitConverter.GetBytes(CalculateCrc(frame)));
            return frame;
        }

        /// <summary>
        /// Checks a frame of the form that Build writes and returns its user data.
        /// </summary>
        public static byte[] ProcessAnswer(byte[] answer)
        {
            if (answer.Length < HeaderLength + CrcLength)
            {
                Error.Throw(Source, "Answer too short ({0} bytes).", answer.Length);
            }
            if (answer[0] != Signature)
            {
                Error.Throw(Source, "Invalid signature 0x{0:X2}.", answer[0]);
            }
            if (answer[1] != Version)
            {
                Error.Throw(Source, "Unsupported protocol version 0x{0:X2}.", answer[1]);
            }
            int length = BigEndianBitConverter.ToUInt16(answer, 2);
            if (answer.Length != HeaderLength + length + CrcLength)
            {
                Error.Throw(Source, "User data length mismatch (expected: {0}, received: {1}).", length, answer.Length - HeaderLength - CrcLength);
            }
            ushort crc = BigEndianBitConverter.ToUInt16(answer, HeaderLength + length);
            if (crc != CalculateCrc(answer.Take(HeaderLength + length)))
            {
                Error.Throw(Source, "Wrong CRC.");
            }
            return answer.Skip(HeaderLength).Take(length).ToArray();
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection.
        /// </summary>
        private static ushort CalculateCrc(IEnumerable<byte> data)
        {
            ushort crc = 0xFFFF;
            foreach (byte value in data)
            {
                crc ^= (ushort)(value << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
