/*
 * Runs whole jobs of the emulated board, each on a TestBoard built from raw Thumb halfwords or
 * from a named firmware. Tests attach handlers to the events of Cpu.Peripherals before calling
 * Run, so nothing the firmware does early is missed. Some tests also inject pin levels or USART
 * bytes while the core runs. They then poll with TestBoard.WaitFor until a word in SRAM or a
 * peripheral register reaches the expected value. Lists filled by handlers are locked, because the
 * handler adds to them while the test thread reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Emulator.Tests
{
    /// <summary>
    /// One test a job of the emulated board, each running a firmware from Firmware/ (its source
    /// beside it) on the CPU as the program starts it.
    /// </summary>
    public class CpuTests
    {
        /// <summary>
        /// Settings of 115200 baud, 8 data bits, no parity and 1 stop bit. The USART tests compare
        /// against them with UsartConfig's own equality.
        /// </summary>
        static readonly UsartConfig Terminal = new UsartConfig { BaudRate = 115200, DataBits = 8, Parity = System.IO.Ports.Parity.None, StopBits = 1 };

        [Fact]
        public void StartsFromTheResetVector()
        {
            // movs r0, #42; mov.w r1, #0x20000000; str r0, [r1]; b .
            byte[] image = TestBoard.Image(0x202a, 0xf04f, 0x5100, 0x6008, 0xe7fe);
            using (var board = new TestBoard(cpu => cpu.SetProgramMemory(image)))
            {
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 42));
            }
        }

        [Fact]
        public void LoadElfWritesSegmentsAtTheirPhysicalAddress()
        {
            using (var board = new TestBoard("start"))
            {
                // .data runs from SRAM but is loaded in flash after .text.
                Assert.Equal(0xC0FFEE42, board.ReadWord(0x0800002c));
                // The PC already holds the start address before Run, so loading sets the reset
                // state without executing anything.
                Assert.Equal(0x08000008u, board.Cpu.GetPC());
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 0xC0FFEE42));
            }
        }

        [Fact]
        public void SysTickCallsItsHandler()
        {
            using (var board = new TestBoard("systick"))
            {
                board.Run();
                // The firmware's counter must reach 3, so one stray call of the handler cannot
                // pass the test.
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) >= 3));
            }
        }

        [Fact]
        public void LedsFollowGpioOutput()
        {
            using (var board = new TestBoard("gpio_out"))
            {
                var lit = new List<int>();
                board.Cpu.Peripherals.GpioPinStateChanged += (s, e) =>
                {
                    // Only rising states on port D are recorded, so the list shows the order in
                    // which PD12 to PD15 were switched on.
                    if (e.Pin.Port == GpioPort.GpioD && e.State)
                        lock (lit) lit.Add(e.Pin.Pin);
                };
                board.Run();
                Assert.True(TestBoard.WaitFor(() => { lock (lit) return lit.Count == 4; }));
                Assert.Equal(new[] { 12, 13, 14, 15 }, lit);
            }
        }

        [Fact]
        public void RisingEdgeOnPA0RaisesExti0()
        {
            using (var board = new TestBoard("exti"))
            {
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x40013C00) == 1));
                board.Cpu.Peripherals.SetGpioState(GpioPort.GpioA, 0, true);
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 1));
                // The falling edge is not selected, and the handler cleared PR.
                board.Cpu.Peripherals.SetGpioState(GpioPort.GpioA, 0, false);
                // With a 200 ms window, WaitFor returning false shows that the falling edge did
                // not run the handler again.
                Assert.False(TestBoard.WaitFor(() => board.ReadWord(0x20000000) != 1, 200));
                Assert.Equal(0u, board.ReadWord(0x40013C14));
            }
        }

        [Fact]
        public void UsartTransmitsWithTheConfigOfItsRegisters()
        {
            using (var board = new TestBoard("usart"))
            {
                UsartEventArgs sent = null;
                board.Cpu.Peripherals.UsartDataTransmitted += (s, e) => sent = e;
                board.Run();
                Assert.True(TestBoard.WaitFor(() => sent != null));
                Assert.Equal((byte)'H', sent.Data);
                Assert.Equal(GpioPort.GpioA, sent.Pin.Port);
                Assert.Equal(9, sent.Pin.Pin);
                // Pin PA9 and Terminal's settings show that the transmit event carries the pin and
                // the configuration decoded from the USART's registers.
                Assert.Equal(Terminal, sent.UsartConfig);
            }
        }

        [Fact]
        public void UsartReceivesOnlyBytesOfItsConfig()
        {
            using (var board = new TestBoard("usart"))
            {
                bool sent = false;
                board.Cpu.Peripherals.UsartDataTransmitted += (s, e) => sent = true;
                board.Run();
                // Waiting for the first transmitted byte ensures the firmware has configured the
                // USART before bytes are injected.
                Assert.True(TestBoard.WaitFor(() => sent));
                var slow = Terminal;
                slow.BaudRate = 9600;
                // The byte goes to PA10 at 9600 baud, too far from the configured rate, so the
                // firmware must not receive it.
                board.Cpu.Peripherals.ReceiveUsartData(GpioPort.GpioA, 10, slow, 0x5A);
                Assert.False(TestBoard.WaitFor(() => board.ReadWord(0x20000000) != 0, 200));
                board.Cpu.Peripherals.ReceiveUsartData(GpioPort.GpioA, 10, Terminal, 0x5A);
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 0x5A));
            }
        }

        [Fact]
        public void Tim2UpdateInterruptRuns()
        {
            using (var board = new TestBoard("tim2"))
            {
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) >= 3));
            }
        }

        [Fact]
        public void DmaCopiesMemoryAndFeedsTheUsart()
        {
            using (var board = new TestBoard("dma"))
            {
                var text = new StringBuilder();
                board.Cpu.Peripherals.UsartDataTransmitted += (s, e) => { lock (text) text.Append((char)e.Data); };
                board.Run();
                Assert.True(TestBoard.WaitFor(() => { lock (text) return text.ToString() == "Hello"; }));
                // Memory to memory copy: the four words must arrive at 0x20000100 in order.
                Assert.Equal(new uint[] { 0x11111111, 0x22222222, 0x33333333, 0x44444444 },
                    Enumerable.Range(0, 4).Select(i => board.ReadWord(0x20000100 + (uint)i * 4)));
                // Both streams are done: their TCIF flags are set and EN is cleared.
                Assert.Equal(1u << 5, board.ReadWord(0x40026400) & (1u << 5));
                // LISR bit 5 is TCIF of stream 0 and HISR bit 27 is TCIF of stream 7. The next
                // line checks EN in stream 7's CR.
                Assert.Equal(1u << 27, board.ReadWord(0x40026404) & (1u << 27));
                Assert.Equal(0u, board.ReadWord(0x400264B8) & 1);
            }
        }

        [Fact]
        public void AdcReturnsTheSampledValue()
        {
            using (var board = new TestBoard("adc"))
            {
                board.Cpu.Peripherals.SampleAnalogData += (s, e) =>
                {
                    // Only PA1 is answered, so a read from the wrong channel leaves the word at
                    // 0x20000000 other than 1234.
                    if (e.Pin.Port == GpioPort.GpioA && e.Pin.Pin == 1)
                        e.Data = 1234;
                };
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 1234));
            }
        }

        [Fact]
        public void I2cMasterWritesAndReadsADevice()
        {
            using (var board = new TestBoard("i2c"))
            {
                var bus = new List<string>();
                board.Cpu.Peripherals.I2cMasterEvent += (s, e) =>
                {
                    // The entry is logged before Data is replaced, so a read shows as R00. AA0 and
                    // AA1 are the address byte with the write and read bit.
                    bus.Add((e.IsAddr ? "A" : e.IsRead ? "R" : "W") + e.Data.ToString("X2"));
                    e.Ack = true;
                    if (e.IsRead)
                        e.Data = 0x99;
                };
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 0x99));
                Assert.Equal(new[] { "AA0", "W42", "AA1", "R00" }, bus);
            }
        }

        [Fact]
        public void SpiExchangesAByte()
        {
            using (var board = new TestBoard("spi"))
            {
                byte sent = 0;
                board.Cpu.Peripherals.SpiMasterTransmitReceive += (s, e) =>
                {
                    sent = e.TxDataByte;
                    e.RxDataByte = 0xC3;
                };
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 0xC3));
                // The handler saw the byte the firmware wrote, and the firmware stored the byte
                // the handler returned.
                Assert.Equal(0x3C, sent);
            }
        }

        [Fact]
        public void SwitchToThePllChangesTheBaudRate()
        {
            using (var board = new TestBoard("pll"))
            {
                var rates = new List<int>();
                board.Cpu.Peripherals.UsartDataTransmitted += (s, e) => { lock (rates) rates.Add(e.UsartConfig.BaudRate); };
                board.Run();
                // Two transmitted bytes are expected, one before and one after the clock switch.
                Assert.True(TestBoard.WaitFor(() => { lock (rates) return rates.Count == 2; }));
                // 16 MHz and then 84 MHz over BRR 139.
                Assert.Equal(new[] { 16000000 / 139, 84000000 / 139 }, rates);
            }
        }

        [Fact]
        public void BitBandWriteChangesOneBit()
        {
            using (var board = new TestBoard("bitband"))
            {
                board.Run();
                // 0x40020C14 is GPIOD's output data register; 0x3000 means bits 12 and 13 are set.
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x40020C14) == 0x3000));
            }
        }
    }
}
