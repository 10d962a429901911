// Stand-in for one of the module's microcontrollers (a device, not rebuilt): it answers the commands
// that travel in SPI_SendReceive, with loopbacks for CAN and serial and small stores for the rest.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using static ModuleStandIn.Module;

namespace ModuleStandIn
{
    public class Microcontroller
    {
        private const byte Success = 0xA0;
        private const byte ParameterOutOfRange = 0xF1;
        private const byte UnknownCommand = 0xF2;
        private const int CanMessageLength = 17;
        private static readonly byte[] AcknowledgedCommands =
        {
            0x01, 0x02, 0x03, 0x05, 0x11, 0x14, 0x15, 0x17, 0x19, 0x20, 0x21, 0x40, 0x41, 0x44, 0x45, 0x47,
            0x80, 0xC3, 0xC4, 0xD4, 0xD6, 0xD7, 0xD8
        };
        private static readonly ushort[] BufferSizes = { 1024, 64, 128, 128, 128, 32, 32, 16, 16, 256, 16, 4, 16, 16 };

        private class Counter
        {
            public byte Mode;
            public uint Id;
            public bool Enabled;
            public uint Count;
            public byte[] LastMessage = new byte[CanMessageLength];
        }

        private readonly Module module;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Queue<byte[]>[] canQueues = { new Queue<byte[]>(), new Queue<byte[]>() };
        private readonly Dictionary<int, Counter> counters = new Dictionary<int, Counter>();
        private readonly bool[] countersEnabled = new bool[2];
        private readonly Dictionary<byte, List<byte>> serialBuffers = new Dictionary<byte, List<byte>>();
        private readonly Dictionary<byte, List<byte[]>> schedulerTables = new Dictionary<byte, List<byte[]>>();
        private readonly Dictionary<byte, byte> gpioOutputs = new Dictionary<byte, byte>();
        private readonly List<uint> rejectedTicks = new List<uint>();
        private byte[] scratchpad = Array.Empty<byte>();
        private byte[] configuration = new byte[180];
        private uint status;
        private uint lastCpuSample;
        private ushort timeout = 100;

        public Microcontroller(Module module)
        {
            this.module = module;
        }

        private uint Tick => (uint)clock.ElapsedMilliseconds;

        public byte[] Execute(byte[] request)
        {
            switch (request[0])
            {
                case 0x06:
                    for (int i = 0; i < ReadU16(request, 1); i++)
                    {
                        byte[] message = request.AsSpan(3 + (CanMessageLength * i), CanMessageLength).ToArray();
                        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(5), Tick);
                        canQueues[(message[0] & 0x10) >> 4].Enqueue(message);
                        foreach (Counter counter in counters.Values.Where(c => Matches(c, message[0], ReadU32(message, 1))))
                        {
                            counter.Count++;
                            counter.LastMessage = message;
                        }
                    }
                    return new[] { Success };
                case 0x07:
                    Queue<byte[]> queue = canQueues[(request[1] & 0x10) >> 4];
                    int numberMessages = Math.Min(ReadU16(request, 2), queue.Count);
                    byte[][] messages = Enumerable.Range(0, numberMessages).Select(i => queue.Dequeue()).ToArray();
                    return Concat(new byte[] { Success, 0, 1 }, request[2..4], U16((ushort)numberMessages), U16((ushort)queue.Count), Concat(messages));
                case 0x16:
                    counters[CounterKey(request[2], request[1])] = new Counter { Mode = request[2], Id = ReadU32(request, 3) };
                    return new[] { Success };
                case 0x17:
                    SetCounterRunStates(request);
                    return new[] { Success };
                case 0x18:
                    Counter found = (request[1] & 0x40) > 0
                        ? counters.Values.FirstOrDefault(c => Matches(c, request[1], ReadU32(request, 2)))
                        : counters.GetValueOrDefault(CounterKey(request[1], request[5]));
                    if (found == null)
                    {
                        return new[] { ParameterOutOfRange };
                    }
                    bool enabled = found.Enabled || countersEnabled[(found.Mode & 0x10) >> 4];
                    return Concat(new byte[] { Success, (byte)(enabled ? 1 : 0) }, U32(found.Count), found.LastMessage);
                case 0x42:
                    SerialBuffer(request[1]).AddRange(request.Skip(4).Take(ReadU16(request, 2)));
                    return new[] { Success };
                case 0x43:
                    List<byte> buffer = SerialBuffer(request[1]);
                    int numberBytes = Math.Min(ReadU16(request, 2), buffer.Count);
                    byte[] bytes = buffer.Take(numberBytes).ToArray();
                    buffer.RemoveRange(0, numberBytes);
                    return Concat(new byte[] { Success, 0, 0 }, request[2..4], U16((ushort)numberBytes), U16((ushort)buffer.Count), bytes);
                case 0x46:
                    List<byte[]> table = new List<byte[]>();
                    for (int i = 0, offset = 3; i < request[2]; i++, offset += 5 + request[offset + 3])
                    {
                        table.Add(request.AsSpan(offset, 5 + request[offset + 3]).ToArray());
                    }
                    schedulerTables[request[1]] = table;
                    return new[] { Success };
                case 0x48:
                case 0x49:
                    return SchedulerMessage(request);
                case 0x81:
                    gpioOutputs[request[1]] = request[2];
                    return new[] { Success };
                case 0x82:
                    return new[] { Success, gpioOutputs.GetValueOrDefault(request[1]) };
                case 0xC0:
                    scratchpad = request.Skip(3).ToArray();
                    return new[] { Success };
                case 0xC1:
                    return Concat(new[] { Success }, scratchpad.Concat(new byte[2048]).Take(4 * ReadU16(request, 1)).ToArray());
                case 0xCD:
                    // Load counter and two samples of a 72 MHz timer, which wraps at 0xFFFFFFFF.
                    uint previousSample = lastCpuSample;
                    lastCpuSample = (uint)(ulong)(clock.Elapsed.TotalSeconds * 72000000);
                    return Concat(U16((ushort)(Tick % 2740)).Prepend(Success).ToArray(), U32(lastCpuSample), U32(previousSample), U32(0xFFFFFFFF));
                case 0xD1:
                    return request.Skip(1).Select(b => (byte)(0xFF - b)).Prepend(Success).ToArray();
                case 0xD2:
                    byte[] systemInfo = Concat(new[] { Success }, U32(Tick), U32(status), new byte[] { 1, 0, (byte)module.Level, 1 });
                    if (request[1] > 0)
                    {
                        status = 0;
                    }
                    return systemInfo;
                case 0xD3:
                    return Concat(new[] { Success }, Concat(BufferSizes.Select(U16).ToArray()));
                case 0xD5:
                    byte[] log = Concat(new byte[] { Success, 0, (byte)rejectedTicks.Count },
                        Concat(rejectedTicks.Select(tick => Concat(new byte[] { 1 }, U32(tick), new byte[] { 9 })).ToArray()));
                    if (request[1] > 0)
                    {
                        rejectedTicks.Clear();
                    }
                    return log;
                case 0xD9:
                    ushort previousTimeout = timeout;
                    timeout = ReadU16(request, 1);
                    return Concat(new[] { Success }, U16(previousTimeout));
                case 0xDA:
                    configuration = request.Skip(1).ToArray();
                    return new[] { Success };
                case 0xDB:
                    return Concat(new[] { Success }, configuration);
                case 0xDC:
                    return Concat(new byte[] { Success, 0, 4 }, Encoding.ASCII.GetBytes("none"));
                case 0xF0:
                    return new[] { Success, request[1] };
                default:
                    if (AcknowledgedCommands.Contains(request[0]))
                    {
                        return new[] { Success };
                    }
                    // Bit 9 of the status word: generic communication error; the log keeps at most 255 entries.
                    status |= 1u << 9;
                    if (rejectedTicks.Count < 255)
                    {
                        rejectedTicks.Add(Tick);
                    }
                    return new[] { UnknownCommand };
            }
        }

        /// <summary>
        /// Type bits 0x08/0x04 enable/disable all counters of CAN 1, 0x02/0x01 those of CAN 2; each
        /// object entry is the index and a mode byte (0x20 enable, 0x10 CAN 2).
        /// </summary>
        private void SetCounterRunStates(byte[] request)
        {
            byte type = request[1];
            countersEnabled[0] = (type & 0x08) > 0 || (countersEnabled[0] && (type & 0x04) == 0);
            countersEnabled[1] = (type & 0x02) > 0 || (countersEnabled[1] && (type & 0x01) == 0);
            for (int i = 0; i < request[2]; i++)
            {
                byte mode = request[4 + (2 * i)];
                if (counters.TryGetValue(CounterKey(mode, request[3 + (2 * i)]), out Counter counter))
                {
                    counter.Enabled = (mode & 0x20) > 0;
                }
            }
        }

        /// <summary>
        /// 0x48 replaces message n of a table; 0x49 answers its TX bytes up to its receive limit.
        /// </summary>
        private byte[] SchedulerMessage(byte[] request)
        {
            int index = request[2];
            if (!schedulerTables.TryGetValue(request[1], out List<byte[]> table) || index >= table.Count)
            {
                return new[] { ParameterOutOfRange };
            }
            if (request[0] == 0x48)
            {
                table[index] = request.Skip(3).ToArray();
                return new[] { Success };
            }
            byte[] message = table[index];
            byte limit = message[4];
            byte[] data = message.Skip(5).Take(limit).ToArray();
            return Concat(new byte[] { Success, 1, limit, (byte)data.Length }, data);
        }

        private List<byte> SerialBuffer(byte serialInterface)
        {
            if (!serialBuffers.ContainsKey(serialInterface))
            {
                serialBuffers[serialInterface] = new List<byte>();
            }
            return serialBuffers[serialInterface];
        }

        /// <summary>A counter counts the messages of its controller (mode bit 0x10) with its id and id kind (0x80).</summary>
        private static bool Matches(Counter counter, byte mode, uint id)
        {
            return (counter.Mode & 0x90) == (mode & 0x90) && counter.Id == id;
        }

        private static int CounterKey(byte mode, byte index)
        {
            return ((mode & 0x10) << 4) | index;
        }

        private static ushort ReadU16(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
        }

        private static uint ReadU32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
        }
    }
}
