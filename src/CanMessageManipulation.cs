/*
 * Holds one CAN message manipulation object and packs it into a fixed ten-byte record: object
 * index, residual-bus object index, a flag byte, the Mode value, start bit, length and the
 * four-byte big-endian Options.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public class CanMessageManipulation
    {
        public byte ObjectIndex;
        public byte ObjectIndexResidualBus;
        public CanController Controller;
        public bool AssignAsFirstObject;
        public bool AssignAsSecondObject;
        public CanMessageManipulationMode Mode;
        public byte StartBit;
        public byte Length;
        public uint Options;

        public CanMessageManipulation()
        {
        }

        public CanMessageManipulation(
            byte objectIndex,
            byte objectIndexResidualBus,
            CanController controller,
            bool assignAsFirstObject,
            bool assignAsSecondObject,
            CanMessageManipulationMode mode,
            byte startBit,
            byte length,
            uint options)
        {
            this.ObjectIndex = objectIndex;
            this.ObjectIndexResidualBus = objectIndexResidualBus;
            this.Controller = controller;
            this.AssignAsFirstObject = assignAsFirstObject;
            this.AssignAsSecondObject = assignAsSecondObject;
            this.Mode = mode;
            this.StartBit = startBit;
            this.Length = length;
            this.Options = options;
        }

        public static byte[] Serialize(
            CanMessageManipulation manipulationObject)
        {
            List<byte> userData = new List<byte>();
            // Flag bits are 0x10 for Can2Onboard, 0x02 for AssignAsSecondObject and 0x01 for
            // AssignAsFirstObject; both assign flags may be set together, e.g. both on Can2Onboard
            // give 0x13.
            byte mode = 0;
            if (manipulationObject.Controller == CanController.Can2Onboard)
            {
                mode |= 0x10;
            }
            if (manipulationObject.AssignAsSecondObject)
            {
                mode |= 0x02;
            }
            if (manipulationObject.AssignAsFirstObject)
            {
                mode |= 0x01;
            }
            userData.Add(manipulationObject.ObjectIndex);
            userData.Add(manipulationObject.ObjectIndexResidualBus);
            userData.Add(mode);
            // The enum is cast to a single byte, so only its low eight bits are sent.
            userData.Add((byte)manipulationObject.Mode);
            // StartBit and Length are passed through as given, with no range check in this method.
            userData.Add(manipulationObject.StartBit);
            userData.Add(manipulationObject.Length);
            userData.AddRange(BigEndianBitConverter.GetBytes(manipulationObject.Options));
            return userData.ToArray();
        }
    }
}
