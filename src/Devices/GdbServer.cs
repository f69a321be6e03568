using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Emulator.Devices
{
    /// <summary>
    /// The debugger's connection: listens on 127.0.0.1, by default on port 3333 (openocd's, whose
    /// monitor commands GdbSession answers), and serves one client at a time with a new
    /// GdbSession. While a client is connected, every stop of the CPU reaches it as a non-stop
    /// notification.
    /// </summary>
    public class GdbServer
    {
        private const string StopReply = "Stop:T05thread:1;core:0;";

        private Stm32Cpu cpu;
        private TcpListener listener;
        /// <summary>
        /// The connected client's stream, or null. Replies and notifications are sent under this
        /// lock, so they never mix; a stop notification may come before the reply to the packet
        /// that resumed the CPU, as the protocol allows.
        /// </summary>
        private NetworkStream client;
        private readonly object sendLock = new object();

        public GdbServer(Stm32Cpu cpu, int port = 3333)
        {
            this.cpu = cpu;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            cpu.CpuSuspended += Cpu_CpuSuspended;
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            cpu.CpuSuspended -= Cpu_CpuSuspended;
            listener.Stop();
            lock (sendLock)
                client?.Close();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return; // stopped
                }
                using (tcpClient)
                {
                    lock (sendLock)
                        client = tcpClient.GetStream();
                    try
                    {
                        Serve(new GdbSession(cpu), new BufferedStream(client));
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                    {
                        // The connection dropped; wait for the next one.
                    }
                    lock (sendLock)
                        client = null;
                }
            }
        }

        private void Serve(GdbSession session, Stream input)
        {
            GdbPacket packet;
            while ((packet = ReadPacket(input)) != null)
            {
                bool isSignal = false, shouldAck = true, shouldDisconnect = false;
                string reply;
                try
                {
                    reply = session.ParseRequest(packet, out isSignal, out shouldAck, out shouldDisconnect);
                }
                catch (Exception)
                {
                    // A packet that cannot be handled, such as one with a malformed number.
                    reply = GdbSession.FormatResponse("E01");
                }
                lock (sendLock)
                {
                    if (shouldAck && packet.GetBytes()[0] == '$')
                        Send("+");
                    if (reply != null)
                        Send(reply);
                }
                if (isSignal)
                    cpu.Suspend();
                if (shouldDisconnect)
                    return;
            }
        }

        /// <summary>
        /// Reads the next "$...#cs" packet or interrupt byte; null when the connection closes. The
        /// debugger's '+' and '-' acknowledgements are skipped, not checked.
        /// </summary>
        private static GdbPacket ReadPacket(Stream input)
        {
            int b;
            do
            {
                b = input.ReadByte();
                if (b < 0)
                    return null;
                if (b == 0x03)
                    return new GdbPacket(new byte[] { 0x03 });
            } while (b != '$');

            var bytes = new MemoryStream();
            bytes.WriteByte((byte)b);
            // The payload up to '#', then the two checksum digits.
            int remaining = -1;
            while (remaining != 0)
            {
                b = input.ReadByte();
                if (b < 0)
                    return null;
                bytes.WriteByte((byte)b);
                if (remaining > 0)
                    remaining--;
                else if (b == '#')
                    remaining = 2;
            }
            return new GdbPacket(bytes.ToArray());
        }

        private void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            client.Write(bytes, 0, bytes.Length);
        }

        private void Cpu_CpuSuspended(object sender, SuspendEventArgs e)
        {
            lock (sendLock)
            {
                if (client == null)
                    return;
                try
                {
                    Send("%" + StopReply + "#" + GdbPacket.CalculateChecksum(StopReply));
                }
                catch (IOException)
                {
                    // The session's reader sees the dropped connection.
                }
            }
        }
    }
}
