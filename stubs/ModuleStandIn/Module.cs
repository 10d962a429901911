// Stand-in for the module's host side (a device, not rebuilt): the system-port handshake, the framed
// commands on the data port, and the host commands. Microcontroller commands go to Microcontroller.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModuleStandIn
{
    public class Module
    {
        public const int SystemPort = 0xC390;
        private static readonly byte[] FirmwareDate = { 0x20, 0x26, 0x12, 0x14 };
        private static readonly byte[] FpgaVersion = { 1, 2, 3 };
        private const uint HardwareId = 0x00010002;
        private static readonly string[] SensorLabels = { "CPU core", "FPGA die", "Board   " };
        private static readonly double[] SensorBase = { 45.0, 50.0, 35.0 };

        /// <summary>Compatibility level that the handshake and SYS_GetVersion report.</summary>
        public int Level;

        private readonly TcpListener systemListener;
        private readonly TcpListener dataListener;
        private readonly Microcontroller[] microcontrollers = new Microcontroller[5];
        private readonly Dictionary<byte, byte[]> debugBytes = new Dictionary<byte, byte[]>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly double[] minimum = { double.MaxValue, double.MaxValue, double.MaxValue };
        private readonly double[] maximum = { double.MinValue, double.MinValue, double.MinValue };
        private uint spiTimeout = 100;

        private Module(IPAddress address, int level)
        {
            Level = level;
            for (int i = 0; i < microcontrollers.Length; i++)
            {
                microcontrollers[i] = new Microcontroller(this);
            }
            systemListener = new TcpListener(address, SystemPort);
            dataListener = new TcpListener(address, 0);
            systemListener.Start();
            dataListener.Start();
        }

        /// <summary>
        /// Binds the system port and a free data port on the address and serves both in the
        /// background until the process ends.
        /// </summary>
        public static Module Start(IPAddress address, int level)
        {
            Module module = new Module(address, level);
            new Thread(module.ServeSystemPort) { IsBackground = true }.Start();
            new Thread(module.ServeDataPort) { IsBackground = true }.Start();
            return module;
        }

        private void ServeSystemPort()
        {
            while (true)
            {
                using TcpClient client = systemListener.AcceptTcpClient();
                try
                {
                    // u32 14, then u32 1, u16 1, i32 read timeout, i32 connection id.
                    NetworkStream stream = client.GetStream();
                    byte[] request = new byte[18];
                    stream.ReadExactly(request);
                    ushort dataPort = (ushort)((IPEndPoint)dataListener.LocalEndpoint).Port;
                    stream.Write(Concat(U32(25), U32(1), U16(dataPort), request[14..18], U32(0), U32((uint)Level), new byte[7]));
                    Console.WriteLine("Handshake: connection id {0}, data port {1}", ReadI32(request, 14), dataPort);
                }
                catch (Exception e) when (e is IOException || e is EndOfStreamException)
                {
                    Console.WriteLine("Handshake failed: {0}", e.Message);
                }
            }
        }

        private void ServeDataPort()
        {
            while (true)
            {
                TcpClient client = dataListener.AcceptTcpClient();
                new Thread(() => ServeSession(client)) { IsBackground = true }.Start();
            }
        }

        private void ServeSession(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] length = new byte[4];
                while (stream.ReadAtLeast(length, 4, false) == 4)
                {
                    // u32 transmission id, LV string command, LV string data.
                    byte[] request = new byte[ReadI32(length, 0)];
                    stream.ReadExactly(request);
                    string command = Encoding.ASCII.GetString(request, 8, ReadI32(request, 4));
                    int dataOffset = 8 + command.Length;
                    byte[] data = request.AsSpan(dataOffset + 4, ReadI32(request, dataOffset)).ToArray();
                    Console.WriteLine("{0} {1}", command, Convert.ToHexString(data));

                    ulong startTick = (ulong)clock.ElapsedTicks;
                    string replyCommand = command;
                    string errorSource = string.Empty;
                    byte[] answer;
                    try
                    {
                        lock (this)
                        {
                            answer = Execute(command, data, ref replyCommand);
                        }
                    }
                    catch (Exception e)
                    {
                        errorSource = command + ": " + e.Message;
                        answer = Array.Empty<byte>();
                    }
                    byte[] body = Concat(request[0..4], new byte[] { (byte)(errorSource.Length > 0 ? 1 : 0) },
                        U32(errorSource.Length > 0 ? 5000u : 0u), Lv(Encoding.ASCII.GetBytes(errorSource)),
                        U64(startTick), U64((ulong)clock.ElapsedTicks),
                        Lv(Encoding.ASCII.GetBytes(replyCommand)), Lv(answer));
                    stream.Write(Concat(U32((uint)body.Length), body));
                }
            }
        }

        private byte[] Execute(string command, byte[] data, ref string replyCommand)
        {
            switch (command)
            {
                case "SYS_GetVersion":
                    return Concat(U32(4), FirmwareDate, new byte[1], FpgaVersion, U32(HardwareId), U32((uint)Level));
                case "SYS_GetTemperature":
                    return Temperatures();
                case "SPI_Configure":
                    GetMicrocontroller(data);
                    replyCommand = "ACK";
                    return Array.Empty<byte>();
                case "SPI_RtTimeout":
                    uint previous = spiTimeout;
                    spiTimeout = BinaryPrimitives.ReadUInt32BigEndian(data);
                    return U32(previous);
                case "SPI_SendReceive":
                    byte[] answer = GetMicrocontroller(data).Execute(SpiPayload(data));
                    return Concat(U32((uint)answer.Length), answer);
                case "SPI_Debug_Send":
                    GetMicrocontroller(data);
                    debugBytes[data[0]] = SpiPayload(data);
                    replyCommand = "ACK";
                    return Array.Empty<byte>();
                case "SPI_Debug_Receive":
                    GetMicrocontroller(data);
                    byte[] bytes = debugBytes.Remove(data[0], out byte[] kept) ? kept : Array.Empty<byte>();
                    return Concat(U32((uint)bytes.Length), bytes);
                default:
                    throw new InvalidOperationException("unknown command");
            }
        }

        /// <summary>
        /// Readings follow the stand-in's clock; min and max cover the readings given so far.
        /// </summary>
        private byte[] Temperatures()
        {
            List<byte> result = new List<byte>(U32((uint)SensorLabels.Length));
            for (int i = 0; i < SensorLabels.Length; i++)
            {
                double current = Math.Round(SensorBase[i] + Math.Sin(clock.Elapsed.TotalSeconds + i), 2);
                minimum[i] = Math.Min(minimum[i], current);
                maximum[i] = Math.Max(maximum[i], current);
                result.AddRange(Lv(Encoding.ASCII.GetBytes(SensorLabels[i])));
                foreach (double value in new[] { minimum[i], current, maximum[i] })
                {
                    byte[] bytes = new byte[8];
                    BinaryPrimitives.WriteDoubleBigEndian(bytes, value);
                    result.AddRange(bytes);
                }
            }
            return result.ToArray();
        }

        private Microcontroller GetMicrocontroller(byte[] data)
        {
            if (data[0] < 1 || data[0] > microcontrollers.Length)
            {
                throw new InvalidOperationException(string.Format("no microcontroller {0}", data[0]));
            }
            return microcontrollers[data[0] - 1];
        }

        /// <summary>SPI requests carry u8 controller, i32 n, then n bytes.</summary>
        private static byte[] SpiPayload(byte[] data)
        {
            return data.AsSpan(5, ReadI32(data, 1)).ToArray();
        }

        internal static int ReadI32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset));
        }

        internal static byte[] U16(ushort value)
        {
            byte[] bytes = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
            return bytes;
        }

        internal static byte[] U32(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            return bytes;
        }

        private static byte[] U64(ulong value)
        {
            byte[] bytes = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
            return bytes;
        }

        private static byte[] Lv(byte[] data)
        {
            return Concat(U32((uint)data.Length), data);
        }

        internal static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
