/*
 * Drives GdbServer over a real TCP connection against the "start" firmware, and checks replies and
 * CPU state after each packet. xUnit builds a new instance for every test, so each test gets a
 * fresh board, server and client. Dispose closes them in reverse order. Request frames a payload
 * and reads the reply. Receive skips '+' acknowledgements and checks the checksum of each reply or
 * '%' notification it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Emulator.Devices;
using Xunit;

namespace Emulator.Tests
{
    /// <summary>
    /// Drives the debugger server over TCP as gdb does, against the CPU running start.s
    /// (main at 0x0800001c).
    /// </summary>
    public class GdbServerTests : IDisposable
    {
        readonly TestBoard board = new TestBoard("start");
        readonly GdbServer server;
        readonly TcpClient client;
        readonly Stream stream;

        public GdbServerTests()
        {
            // Binding to port 0 makes the OS choose a free port. The listener is stopped so
            // GdbServer can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new GdbServer(board.Cpu, port);
            server.Start();
            client = new TcpClient("127.0.0.1", port);
            // A 5 second receive timeout makes a missing reply fail the test instead of blocking
            // it forever.
            client.ReceiveTimeout = 5000;
            stream = client.GetStream();
        }

        public void Dispose()
        {
            client.Close();
            server.Stop();
            board.Dispose();
        }

        /// <summary>
        /// Sends a packet and returns the next packet or notification, without its framing;
        /// acknowledgements are skipped.
        /// </summary>
        string Request(string payload)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("$" + payload + "#" + GdbPacket.CalculateChecksum(payload));
            stream.Write(bytes, 0, bytes.Length);
            return Receive();
        }

        string Receive()
        {
            var text = new StringBuilder();
            int b;
            // Leading '+' bytes are acknowledgements of the sent packet; b keeps the first other
            // byte, '$' or '%'.
            while ((b = stream.ReadByte()) == '+')
                ;
            for (; b != '#'; b = stream.ReadByte())
                text.Append((char)b);
            // The checksum is the two hex characters after '#'.
            string checksum = "" + (char)stream.ReadByte() + (char)stream.ReadByte();
            // Substring(1) drops the leading '$' or '%' that the returned text keeps, since the
            // checksum covers only the payload.
            Assert.Equal(GdbPacket.CalculateChecksum(text.ToString().Substring(1)), checksum);
            return text.ToString();
        }

        [Fact]
        public void StopsAtABreakpointAndNotifiesTheDebugger()
        {
            Assert.StartsWith("$PacketSize=c00;", Request("qSupported:multiprocess+;swbreak+"));
            // An 'l' reply is the last and only chunk of the target description.
            Assert.StartsWith("$l<?xml", Request("qXfer:features:read:target.xml:0,fff"));
            Assert.Equal("$00000220", Request("m8000000,4"));
            // Z0 sets a software breakpoint at main; 2 is the size of a Thumb instruction.
            Assert.Equal("$OK", Request("Z0,800001c,2"));
            // In non-stop mode, vCont;c answers OK and reports the stop later as a '%Stop'
            // notification.
            string reply = Request("vCont;c");
            // The stop may be reported before or after the OK.
            string other = Receive();
            // Ordinal sorting puts "$OK" before "%Stop", so either arrival order matches.
            Assert.Equal(new[] { "$OK", "%Stop:T05thread:1;core:0;" }, new[] { reply, other }.OrderBy(s => s));
            Assert.Equal(0x0800001cu, board.Cpu.GetPC());
            // vStopped acknowledges the notification; OK means no further stop is pending.
            Assert.Equal("$OK", Request("vStopped"));
        }

        [Fact]
        public void ContinueRightAfterAMonitorResetRuns()
        {
            Assert.StartsWith("$53544d33", Request("qRcmd,7265736574"));   // "reset"
            Assert.Equal("$OK", Request("vCont;c"));
            // r4 changing from zero shows that the core executes code after the reset.
            Assert.True(TestBoard.WaitFor(() => board.Cpu.GetGpRegister(4) > 0));
        }

        [Fact]
        public void InterruptByteSuspendsTheRunningCpu()
        {
            board.Run();
            // The single byte 0x03 is gdb's interrupt request, sent outside any packet framing.
            stream.WriteByte(0x03);
            Assert.Equal("$T02", Receive());
            Assert.Equal("%Stop:T05thread:1;core:0;", Receive());
            Assert.False(board.Cpu.IsRunning);
        }

        [Fact]
        public void RegisterWritesUseGdbsNumbers()
        {
            // Register values are sent as little-endian bytes, so 00000021 becomes 0x21000000.
            Assert.Equal("$OK", Request("P19=00000021"));    // xpsr, 25
            Assert.Equal(0x21000000u, board.Cpu.GetxPSR());
            Assert.Equal("$OK", Request("P5d=01000000"));    // PRIMASK, 93
            Assert.Equal(1u, board.Cpu.GetPRIMASK());
            // Register 16 has no mapping here, so the write gets an error reply.
            Assert.Equal("$E00", Request("P10=00000000"));   // no register 16
        }

        [Fact]
        public void MalformedPacketGetsAnErrorReplyAndTheSessionGoesOn()
        {
            // "zz" is not a hex address, so the server answers E01 and keeps the connection open
            // for the next request.
            Assert.Equal("$E01", Request("mzz,4"));
            Assert.Equal("$00000220", Request("m8000000,4"));
        }

        [Fact]
        public void MemoryWritesReachTheCpuInWholeWords()
        {
            // Bytes 78 56 34 12 written at 0x20000000 read back in the same order.
            Assert.Equal("$OK", Request("M20000000,4:78563412"));
            Assert.Equal("$78563412", Request("m20000000,4"));
            // A block with part of a word is refused before any of it is written.
            Assert.Equal("$E01", Request("X20000000,6:abcdef"));
            Assert.Equal("$78563412", Request("m20000000,4"));
        }
    }
}
