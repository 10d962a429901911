using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Holds one static session, so a process can only talk to one module at a time, and calls on
    /// it are not coordinated between threads.
    /// </summary>
    public class Communication
    {
        private static TcpClient TcpSocket = null;
        /// <summary>
        /// Sequence number that each request carries and each reply must echo. It only advances
        /// after a matching reply, so every Send must be followed by exactly one Receive.
        /// </summary>
        private static UInt32 TransmissionId = 0;
        private static string Source = "Communication";
        private static int StreamTimeout;

        /// <summary>
        /// Open TCP connection to Star-:b Module
        /// </summary>
        /// <param name="sbRioIp">Star-:b IP address</param>
        /// <param name="tcpReadTimeout">Timeout in [ms] when waiting on reception</param>
        /// <param name="connectionId">Identifier for log file</param>
        /// <returns>TCP port to continue connection</returns>
        public static int Connect(
            string sbRioIp,
            int tcpReadTimeout,
            int connectionId)
        {
            //Check for open TCP connection
            if (TcpSocket != null)
            {
                // Only one session is allowed. Call Disconnect before connecting again.
                Error.Throw(Source, "TCP connection already opened.");
            }

            //Define timeouts
            int timeoutMs = 800;
            // The fixed 800 ms is also used as the reply timeout in Receive. The caller's
            // tcpReadTimeout is only passed on to the module.
            StreamTimeout = timeoutMs;

            //Establish system connection
            int systemPortStart = 0xC390; //50 064
            // Port 0xC390 is tried first and 0xC391, on a new client, only if it refuses or times
            // out, so that a single free system port is enough. The handshake client is closed when
            // Connect returns or throws.
            using var tcp = ConnectPort(sbRioIp, systemPortStart, timeoutMs) ??
                ConnectPort(sbRioIp, systemPortStart+1, timeoutMs);
            if (tcp == null)
            {
                Error.Throw(Source, "Failed to open system ports 0x{0:X4}/0x{1:x4}).",
                    systemPortStart,
                    systemPortStart+1);
            }

            //Build system connection packet
            var txData = new List<byte>();
            // The handshake frame starts with a length of 14, which counts the bytes that follow:
            // 4 + 2 + 4 + 4.
            txData.AddRange(BigEndianBitConverter.GetBytes((uint)14));
            txData.AddRange(BigEndianBitConverter.GetBytes((uint)1));
            txData.AddRange(BigEndianBitConverter.GetBytes((UInt16)1));
            // tcpReadTimeout and connectionId are ints, so each goes on the wire as 4 big-endian
            // bytes.
            txData.AddRange(BigEndianBitConverter.GetBytes(tcpReadTimeout));
            txData.AddRange(BigEndianBitConverter.GetBytes(connectionId));
            var txBuffer = txData.ToArray();

            //Send NI LabVIEW FPGA connection
            var stream = tcp.GetStream();
            stream.Write(txBuffer, 0, txBuffer.Length);

            //Wait for system response
            var expectedLength = 29; //Size of system connection response packet
            var start = DateTime.Now;
            // Waits until the whole 29-byte reply has arrived, so that the single Read below gets
            // all of it.
            while (tcp.Available < expectedLength)
            {
                if (DateTime.Now.Subtract(start).TotalMilliseconds > timeoutMs)
                {
                    Error.Throw(Source, "Timeout on communication port reception.");
                }
                System.Threading.Thread.Sleep(10);
            }

            //Read system response
            var rxBuffer = new byte[expectedLength];
            stream.Read(rxBuffer, 0, expectedLength);

            //Check sent ID with received ID
            var port = BigEndianBitConverter.ToUInt16(rxBuffer, 8);
            var rxId = BigEndianBitConverter.ToUInt32(rxBuffer, 10);
            if (rxId != connectionId)
            { 
                Error.Throw(Source, "Connection ID mismatch (requested: {0}, received: {1}).",
                    connectionId,
                    rxId);
            }

            //Check compability level
            var index = BigEndianBitConverter.ToUInt32(rxBuffer, 14);
            // The index is relative to offset 18, and the version field needs 4 bytes. The largest
            // allowed index is 29 - 22 = 7, which reads bytes 25..28.
            if (index > rxBuffer.Length - 22)
            {
                Error.Throw(Source, "Invalid compatibility level index ({0}).", index);
            }
            var remoteRendanorVersion = BigEndianBitConverter.ToInt32(rxBuffer, 18 + (int)index);
            // The module's level is compared with the Revision part of this assembly's version, so
            // it must be bumped together with the module side.
            var localRendanorVersion = Assembly.GetExecutingAssembly().GetName().Version.Revision;
            if (remoteRendanorVersion != localRendanorVersion)
            { 
                Error.Throw(Source, "Compatibility level mismatch (RT: {0}, DLL: {1}).",
                    remoteRendanorVersion,
                    localRendanorVersion);
            }

            //Connect to Star-:b FPGA
            TcpSocket = ConnectPort(sbRioIp, port, timeoutMs);
            if (TcpSocket == null)
            {
                Error.Throw(Source, "TCP connection timeout to {0}:{1}.", sbRioIp, port);
            }

            // The port is returned so the caller can log it or reuse it.
            return port;
        }
        /// <summary>
        /// Close TCP connection to Star-:b Module
        /// </summary>
        public static void Disconnect()
        {
            if(TcpSocket != null)
            {
                TcpSocket.Close();
            }
            // Cleared in every case, so Connect can be called again afterwards.
            TcpSocket = null;
        }
        /// <summary>
        /// Send command and receive with/without TX data
        /// </summary>
        /// <param name="command">RENDANOR command</param>
        /// <param name="txData">TX data</param>
        /// <param name="rxData">RX data</param>
        internal static void SendReceive(
            string command,
            byte[] txData,
            out byte[] rxData)
        {
            Send(command, txData);
            Receive(command, out rxData);
        }
        /// <summary>
        /// Send command and receive with only RX data
        /// </summary>
        /// <param name="command">RENDANOR command</param>
        /// <param name="rxData">RX data</param>
        internal static void SendReceive(
            string command,
            out byte[] rxData)
        {
            var txData = new byte[] { };
            SendReceive(command, txData, out rxData);
        }
        /// <summary>
        /// Send command and receive ACK
        /// </summary>
        /// <param name="command">RENDANOR command</param>
        /// <param name="txData">TX data</param>
        internal static void SendReceiveAck(
            string command,
            byte[] txData)
        {
            //Send and receive
            Send(command, txData);
            byte[] rxData;
            // The reply must have the command name "ACK" and carry no payload.
            Receive("ACK", out rxData);
            if (rxData.Length != 0)
            {
                Error.Throw(Source, "Unexpected TX data on ACK reception detected.");
            }
        }
        /// <summary>
        /// Send command
        /// </summary>
        /// <param name="command">RENDANOR command</param>
        /// <param name="txData">Binary data</param>
        private static void Send(
            string command,
            byte[] txData)
        {
            // Frame layout: int32 total length, uint32 transmission id, then the length-prefixed
            // command and the length-prefixed data. All integers are big-endian.
            List<byte> tcpPacket = new List<byte>();

            //Transmission ID
            tcpPacket.AddRange(BigEndianBitConverter.GetBytes(TransmissionId));

            //Command String
            tcpPacket.AddRange(BuildLvString(command));

            //Data
            tcpPacket.AddRange(BuildLvString(txData));

            //Packet length
            Int32 length = tcpPacket.Count();
            // The length is computed before it is prepended, so it does not count its own 4 bytes.
            // Example: id 4 + "ACK" 7 + empty data 4 = 15.
            tcpPacket.InsertRange(0, BigEndianBitConverter.GetBytes(length));

            //Tx
            NetworkStream stream = TcpSocket.GetStream();
            stream.Write(tcpPacket.ToArray(), 0, tcpPacket.Count);
        }
        /// <summary>
        /// Receive information from device
        /// </summary>
        /// <param name="commandSent">RENDANOR command previously sent</param>
        /// <param name="rxData">Binary data</param>
        /// <returns>FPGA execution time</returns>
        private static ulong Receive(
            string commandSent,
            out byte[] rxData)
        {
            rxData = new byte[] {};
            byte[] buffer = new byte[4];

            //Rx Header
            DateTime startTimestamp = DateTime.Now;
            // Polls with 10 ms sleeps instead of blocking reads, so the timeout is measured here.
            while (TcpSocket.Available < 4)
            {
                if (DateTime.Now.Subtract(startTimestamp).TotalMilliseconds > StreamTimeout)
                {
                    Error.Throw(Source, "Timeout on header reception ({0}).",
                        commandSent);
                }
                System.Threading.Thread.Sleep(10);
            }
            NetworkStream stream = TcpSocket.GetStream();
            stream.Read(buffer, 0, 4);
            int rxLength = BigEndianBitConverter.ToInt32(buffer, 0); //Number of bytes to receive

            // A frame can never be empty, because at least the id and the error cluster are
            // expected.
            if (rxLength == 0)
            {
                Error.Throw(Source, "No data to receive.");
            }
            if (rxLength < 0)
            {
                Error.Throw(Source, "Invalid data length ({0}).", rxLength);
            }

            //Rx Data
            startTimestamp = DateTime.Now;
            // Waits for the full body, so the single Read below returns the whole frame.
            while (TcpSocket.Available < rxLength)
            {
                if (DateTime.Now.Subtract(startTimestamp).TotalMilliseconds > StreamTimeout)
                {
                    Error.Throw(Source, "Timeout on data reception.");
                }
                System.Threading.Thread.Sleep(10);
            }
            buffer = new byte[rxLength];
            stream.Read(buffer, 0, rxLength);

            //Transmission ID
            int offset = 0;
            CheckLength(buffer, offset, 4);
            UInt32 responseTransmissionId = BigEndianBitConverter.ToUInt32(buffer, offset);
            // A mismatch stops the call without advancing the id, so later calls keep failing
            // until a new session is opened.
            if (TransmissionId != responseTransmissionId)
            {
                Error.Throw(Source, "Transmission ID mismatch (expected={0} received={1}).",
                    TransmissionId,
                    responseTransmissionId);
            }
            TransmissionId++; //Ready for next send...
            offset += 4;

            //Parse LabVIEW error cluster content
            offset = ParseErrorCluster(commandSent, buffer, offset);

            //Start/End Timestamp
            CheckLength(buffer, offset, 20);
            UInt64 startTick = BigEndianBitConverter.ToUInt64(buffer, offset);
            offset += 8;
            UInt64 endTick = BigEndianBitConverter.ToUInt64(buffer, offset);
            offset += 8;

            //Response command
            Int32 rxCommandLength = BigEndianBitConverter.ToInt32(buffer, offset);
            offset += 4;
            CheckLength(buffer, offset, rxCommandLength);
            string rxCommand = Encoding.ASCII.GetString(buffer, offset, rxCommandLength);
            offset += rxCommandLength;
            // "ACK" is accepted for every command, so SendReceive can also get an empty ACK reply.
            if (rxCommand != commandSent && rxCommand != "ACK")
            {
                Error.Throw(Source, "Wrong command response.");
            }

            //Rx Data
            CheckLength(buffer, offset, 4);
            int rxDataSize = BigEndianBitConverter.ToInt32(buffer, offset);
            offset += 4;
            // Skip and Take are used here, so a declared size larger than what remains silently
            // yields fewer bytes rather than throwing.
            rxData = buffer.Skip(offset).Take(rxDataSize).ToArray();

            // This is the module tick count for the execution. Unsigned subtraction wraps if
            // endTick is less than startTick.
            return (endTick - startTick);
        }
        /// <summary>
        /// Parse error reception issues
        /// </summary>
        /// <param name="command">Sent RENDANOR command</param>
        /// <param name="rxData">Received byte stream</param>
        /// <param name="index">Starting index</param>
        /// <returns>Updated index</returns>
        private static int ParseErrorCluster(
            string command,
            byte[] rxData,
            int index)
        {
            //Error flag, error code and error source
            CheckLength(rxData, index, 9);
            // Cluster layout: 1-byte status flag, int32 code, then an int32 length-prefixed source
            // string.
            bool labVIEWError = rxData[index++] != 0x00;
            int labViewErrorCode = BigEndianBitConverter.ToInt32(rxData, index);
            index += 4;
            int labVIEWErrorSourceSize = BigEndianBitConverter.ToInt32(rxData, index);
            index += 4;
            CheckLength(rxData, index, labVIEWErrorSourceSize);
            string labVIEWErrorSource = Encoding.ASCII.GetString(rxData, index, labVIEWErrorSourceSize);
            if(labVIEWError)
            {
                Error.Throw(Source, "LabVIEW error ({0}) {1} ({2})",
                    command,
                    labViewErrorCode,
                    labVIEWErrorSource);
            }
            // The offset is advanced past the source string even when there is no error.
            return (index + labVIEWErrorSourceSize);
        }
        /// <summary>
        /// Open a TCP connection within the timeout
        /// </summary>
        /// <param name="ip">Module IP address</param>
        /// <param name="port">TCP port</param>
        /// <param name="timeoutMs">Timeout in [ms] for the connection and the stream</param>
        /// <returns>Connected client, or null (closed) if the port refused or timed out</returns>
        private static TcpClient ConnectPort(string ip, int port, int timeoutMs)
        {
            var tcp = new TcpClient();
            tcp.SendTimeout = timeoutMs;
            tcp.ReceiveTimeout = timeoutMs;
            try
            {
                if (tcp.ConnectAsync(ip, port).Wait(timeoutMs))
                {
                    return tcp;
                }
            }
            catch (AggregateException)
            {
                // Refused: handled like a timeout.
            }
            tcp.Close();
            return null;
        }
        /// <summary>
        /// Check that a field lies within the received data
        /// </summary>
        /// <param name="data">Received byte stream</param>
        /// <param name="offset">Field start</param>
        /// <param name="count">Field size</param>
        private static void CheckLength(byte[] data, int offset, int count)
        {
            // Written as offset > Length - count so that offset + count cannot overflow on large
            // values from the wire.
            if (count < 0 || offset < 0 || offset > data.Length - count)
            {
                Error.Throw(Source, "Received packet too short.");
            }
        }
        /// <summary>
        /// Build LabVIEW string
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>LabVIEW string</returns>
        private static List<byte> BuildLvString(string s)
        {
            return BuildLvString(Encoding.ASCII.GetBytes(s));
        }
        /// <summary>
        /// Build LabVIEW string
        /// </summary>
        /// <param name="data">Input data</param>
        /// <returns>LabVIEW string</returns>
        private static List<byte> BuildLvString(byte[] data)
        {
            // Produces a LabVIEW string: an int32 big-endian byte count followed by the raw bytes.
            // An empty input gives just four zero bytes.
            Int32 length = data.Length;
            List<byte> result = new List<byte>();
            result.AddRange(BigEndianBitConverter.GetBytes(length));
            result.AddRange(data);
            return result;
        }
    }
}
