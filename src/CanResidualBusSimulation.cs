/*
 * Describes one cyclic message for residual-bus simulation and packs it as the object index, then
 * the cycle time and offset as four-byte big-endian values, followed by whatever bytes
 * CanMessage.Serialize returns for Message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public class CanResidualBusSimulation
    {
        public byte ObjectIndex;
        public uint CycleTime; //ms
        public uint Offset; //ms
        public CanMessage Message;

        public CanResidualBusSimulation()
        {
        }
        public CanResidualBusSimulation(
            byte objectIndex,
            uint cycleTime,
            uint offset,
            CanMessage message)
        {
            this.ObjectIndex = objectIndex;
            this.CycleTime = cycleTime;
            this.Offset = offset;
            this.Message = message;
        }

        public static byte[] Serialize(
            CanResidualBusSimulation simulationObject)
        {
            List<byte> userData = new List<byte>();
            userData.Add(simulationObject.ObjectIndex);
            userData.AddRange(BigEndianBitConverter.GetBytes(simulationObject.CycleTime));
            userData.AddRange(BigEndianBitConverter.GetBytes(simulationObject.Offset));
            // The fixed part is 9 bytes and the message encoding is appended last, so the fixed
            // fields keep their offsets whatever length the message takes.
            userData.AddRange(CanMessage.Serialize(simulationObject.Message));
            return userData.ToArray();
        }
    }
}
