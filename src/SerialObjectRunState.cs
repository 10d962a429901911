/*
 * Packs a run-state command for one serial object into two bytes: the object index, then a mode
 * byte holding the controller number in its upper nibble and 0x01 when enabled, e.g. Serial2
 * enabled gives 0x21.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDANOR.MesSyII.Lib
{
    public class SerialObjectRunState
    {
        public SerialController Controller;
        public byte Index;
        public bool Enable;

        public static byte[] Serialize(
            SerialObjectRunState state)
        {
            byte mode = SerialBase.GetControllerIndex(state.Controller);
            if (state.Enable)
            {
                mode |= 0x01;
            }
            List<byte> userData = new List<byte>();
            userData.Add(state.Index);
            userData.Add(mode);
            return userData.ToArray();
        }
    }
}
