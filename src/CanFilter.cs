/*
 * Validates a set of CAN acceptance-filter tables for two controllers, external and onboard, and
 * packs them into one byte array. Serialize first counts the eight lists and checks them against
 * the streaming rule, the even-count rule for mask lists and a per-controller register budget. It
 * then writes a header of one streaming byte and eight count bytes, followed by every list value
 * in big-endian order. The header counts and the values follow the same fixed sequence: external
 * 32-bit mask, 32-bit list, 16-bit mask and 16-bit list, then the same four for onboard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public class CanFilter
    {
        /// <summary>
        /// When true, Serialize rejects any entry in the four mask lists; it is sent as the first
        /// byte, 1 or 0.
        /// </summary>
        public bool Streaming;

        /// <summary>
        /// Every list must be non-null before Serialize is called, since it reads Count on each
        /// one.
        /// </summary>
        public List<uint> CanExternal32BitMask;
        public List<uint> CanExternal32BitList;
        public List<ushort> CanExternal16BitMask;
        public List<ushort> CanExternal16BitList;

        public List<uint> CanOnboard32BitMask;
        public List<uint> CanOnboard32BitList;
        public List<ushort> CanOnboard16BitMask;
        public List<ushort> CanOnboard16BitList;

        private static string Source = "CanFilter";

        public CanFilter()
        {
        }

        public CanFilter(
            bool streaming,
            List<uint> canExternal32BitMask,
            List<uint> canExternal32BitList,
            List<ushort> canExternal16BitMask,
            List<ushort> canExternal16BitList,
            List<uint> canOnboard32BitMask,
            List<uint> canOnboard32BitList,
            List<ushort> canOnboard16BitMask,
            List<ushort> canOnboard16BitList)
        {
            this.Streaming = streaming;
            this.CanExternal32BitMask = canExternal32BitMask;
            this.CanExternal32BitList = canExternal32BitList;
            this.CanExternal16BitMask = canExternal16BitMask;
            this.CanExternal16BitList = canExternal16BitList;
            this.CanOnboard32BitMask = canOnboard32BitMask;
            this.CanOnboard32BitList = canOnboard32BitList;
            this.CanOnboard16BitMask = canOnboard16BitMask;
            this.CanOnboard16BitList = canOnboard16BitList;
        }

        public static byte[] Serialize(CanFilter filter)
        {
            // The budget is in weighted units computed by CalculateTotal, checked separately for
            // the external and the onboard controller.
            int maxFilterElementsPerChip = 56;

            // Indexes 0 to 3 hold the external counts and 4 to 7 the onboard counts; the even
            // indexes are the mask lists, which the checks below single out.
            int[] itemCount = new int[8];
            int itemCountCount = itemCount.Length;

            itemCount[0] = filter.CanExternal32BitMask.Count;
            itemCount[1] = filter.CanExternal32BitList.Count;
            itemCount[2] = filter.CanExternal16BitMask.Count;
            itemCount[3] = filter.CanExternal16BitList.Count;

            itemCount[4] = filter.CanOnboard32BitMask.Count;
            itemCount[5] = filter.CanOnboard32BitList.Count;
            itemCount[6] = filter.CanOnboard16BitMask.Count;
            itemCount[7] = filter.CanOnboard16BitList.Count;

            if (filter.Streaming)
            {
                if ((itemCount[0] > 0) || (itemCount[2] > 0) || (itemCount[4] > 0) || (itemCount[6] > 0))
                {
                    Error.Throw(Source, "Streaming does not support list mode.");
                }
            }

            // Each mask list must hold an even number of entries, e.g. three 32-bit masks are
            // rejected while two or four pass.
            if (HasRemainder(itemCount[0]) || HasRemainder(itemCount[2]) || HasRemainder(itemCount[4]) || HasRemainder(itemCount[6]))
            {
                Error.Throw(Source, "List configuration invalid.");
            }

            // Example: 2 external 32-bit masks, 3 32-bit list entries, 4 16-bit masks and 5 16-bit
            // list entries weigh 4*2 + 2*3 + 2*4 + 5 = 27, within the limit of 56.
            if (((CalculateTotal(itemCount[0], itemCount[1], itemCount[2], itemCount[3]) > maxFilterElementsPerChip)) ||
                ((CalculateTotal(itemCount[4], itemCount[5], itemCount[6], itemCount[7]) > maxFilterElementsPerChip)))
            {
                Error.Throw(Source, "Number of usable filter registers per CAN controller is limited to {0}.", maxFilterElementsPerChip);
            }

            List<byte> userData = new List<byte>();
            userData.Add((byte)(filter.Streaming ? 1 : 0));
            // Each count is written as one byte; passing the budget check keeps every count at 56
            // or below, so the cast loses no bits.
            for (int i = 0; i < itemCountCount; i++)
            {
                userData.Add((byte)itemCount[i]);
            }

            // Values follow in the same order as the counts, uint entries as four bytes and ushort
            // entries as two, so an empty filter serializes to nine bytes: the streaming byte and
            // eight zero counts.
            foreach (uint x in filter.CanExternal32BitMask)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }
            foreach (uint x in filter.CanExternal32BitList)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }

            foreach (ushort x in filter.CanExternal16BitMask)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }
            foreach (ushort x in filter.CanExternal16BitList)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }

            foreach (uint x in filter.CanOnboard32BitMask)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }
            foreach (uint x in filter.CanOnboard32BitList)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }

            foreach (ushort x in filter.CanOnboard16BitMask)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }
            foreach (ushort x in filter.CanOnboard16BitList)
            {
                userData.AddRange(BigEndianBitConverter.GetBytes(x));
            }

            return userData.ToArray();
        }

        /// <summary>
        /// True for odd counts; zero counts as even.
        /// </summary>
        private static bool HasRemainder(int i)
        {
            return (!((i) % 2 == 0));
        }

        /// <summary>
        /// Weights a 32-bit mask entry as 4 units, a 32-bit list entry and a 16-bit mask entry as 2
        /// each, and a 16-bit list entry as 1.
        /// </summary>
        private static int CalculateTotal(int extendedMask, int extendedList, int standardMask, int standardList)
        {
            return (4 * extendedMask) + (2 * extendedList) + (2 * standardMask) + (standardList);
        }
    }
}
