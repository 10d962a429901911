/*
 * Reads and writes fixed-width numbers as big-endian bytes through BinaryPrimitives, so CanMessage
 * and Protocol get the same wire layout on any machine. Each GetBytes returns a new array exactly
 * as wide as the value, and each To method reads that width from startIndex and ignores any bytes
 * after it.
 */
using System;
using System.Buffers.Binary;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Converts with the most significant byte first, whatever the byte order of the machine.
    /// </summary>
    public static class BigEndianBitConverter
    {
        public static byte[] GetBytes(int value)
        {
            byte[] result = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(result, value);
            return result;
        }

        /// <summary>
        /// Example: 0x18FF0001 gives { 0x18, 0xFF, 0x00, 0x01 }, the order in which
        /// CanMessage.Serialize writes ids.
        /// </summary>
        public static byte[] GetBytes(uint value)
        {
            byte[] result = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(result, value);
            return result;
        }

        public static byte[] GetBytes(ushort value)
        {
            byte[] result = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(result, value);
            return result;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when fewer than two bytes remain from startIndex; for
        /// example, { 0x01, 0x02 } at index 0 gives 0x0102 = 258.
        /// </summary>
        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(startIndex));
        }

        public static int ToInt32(byte[] value, int startIndex)
        {
            return BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(startIndex));
        }

        public static uint ToUInt32(byte[] value, int startIndex)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(value.AsSpan(startIndex));
        }

        public static ulong ToUInt64(byte[] value, int startIndex)
        {
            return BinaryPrimitives.ReadUInt64BigEndian(value.AsSpan(startIndex));
        }

        public static double ToDouble(byte[] value, int startIndex)
        {
            return BinaryPrimitives.ReadDoubleBigEndian(value.AsSpan(startIndex));
        }
    }
}
