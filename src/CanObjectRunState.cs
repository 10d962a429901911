/*
 * Packs a run-state command for one CAN object into two bytes: the object index, then a mode byte
 * where 0x40 requests a value reset, 0x20 enables the object and 0x10 selects Can2Onboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDANOR.MesSyII.Lib
{
    public class CanObjectRunState
    {
        public CanController Controller;
        public byte Index;
        public bool ResetValues;
        public bool Enable;

        public static byte[] Serialize(
            CanObjectRunState state)
        {
            // Example: Enable on Can2Onboard without reset gives 0x20 | 0x10 = 0x30.
            byte mode = 0;
            if (state.ResetValues)
            {
                mode |= 0x40;
            }
            if (state.Enable)
            {
                mode |= 0x20;
            }
            if (state.Controller == CanController.Can2Onboard)
            {
                mode |= 0x10;
            }
            List<byte> userData = new List<byte>();
            userData.Add(state.Index);
            userData.Add(mode);
            return userData.ToArray();
        }
    }
}
