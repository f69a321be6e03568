/*
 * Checks memory map and peripheral register rules directly through MemWrite and MemRead, with the
 * value first and the address second. Most tests use a bare Stm32Cpu that never runs code, so
 * every effect must follow from the register accesses alone. Those tests call Kill in finally so
 * the CPU is released even when an assertion fails. Tests that need time to pass, such as ADC
 * conversions and DMA, use a TestBoard running a branch-to-self loop, and poll while the core
 * runs.
 */
using System;
using System.IO.Ports;
using Xunit;

namespace Emulator.Tests
{
    /// <summary>
    /// The rules of the memory map and the peripherals that the board's jobs rest on.
    /// </summary>
    public class PeripheralRuleTests
    {
        [Fact]
        public void SubWordAccessesReachTheWholeRegister()
        {
            var cpu = new Stm32Cpu();
            try
            {
                cpu.MemWrite(8u, 0x40023830);              // RCC_AHB1ENR: GPIOD
                cpu.MemWrite(0x55000000u, 0x40020C00);     // GPIOD_MODER: PD12..PD15 outputs
                cpu.MemWrite(0xF000u, 0x40020C14);         // GPIOD_ODR
                // The halfword at 0x40020C1A holds BSRR bits 16 to 31. 0x1000 there is bit 28,
                // which resets PD12 and turns ODR 0xF000 into 0xE000.
                cpu.MemWrite((ushort)0x1000, 0x40020C1A);  // upper half of BSRR: reset PD12
                Assert.Equal(0xE000u, cpu.MemReadWord(0x40020C14));
                // The byte at 0x40020C15 is ODR bits 8 to 15, so it reads 0xE0.
                Assert.Equal(0xE0, cpu.MemReadByte(0x40020C15));

                cpu.MemWrite((byte)0x5F, 0xE000E405);      // NVIC_IPR1, byte 1: IRQ 5
                cpu.MemWrite((byte)0x30, 0xE000E406);
                // Byte writes land in bytes 1 and 2 of IPR1 without touching the others. 0x5F
                // reads back as 0x50, so only the upper four bits of a priority byte are kept.
                Assert.Equal(0x00305000u, cpu.MemReadWord(0xE000E404));
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void FlashAnswersAtZeroAndErasesToFF()
        {
            var cpu = new Stm32Cpu();
            try
            {
                cpu.FlashWrite(0x08000100, new byte[] { 1, 2, 3, 4 });
                // Flash is also visible from address 0, so bytes written at 0x08000100 read back
                // at 0x100 as the little-endian word 0x04030201.
                Assert.Equal(0x04030201u, cpu.MemReadWord(0x00000100));
                cpu.FlashErase(0x08000100, 2);
                // Erasing two bytes sets only the low two bytes to 0xFF, leaving 0x0403FFFF.
                Assert.Equal(0x0403FFFFu, cpu.MemReadWord(0x08000100));
                // 0x08080000 is 512 KiB past the flash base and outside flash, so the block read
                // returns null.
                Assert.Null(cpu.ReadMemoryBlock(0x08080000, 4));
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void UnmappedAddressesFailTheAccess()
        {
            var cpu = new Stm32Cpu();
            try
            {
                Assert.Null(cpu.ReadMemoryBlock(0x40007800, 4));   // between peripherals
                Assert.Null(cpu.ReadMemoryBlock(0x60000000, 4));   // an unused region
                Assert.Null(cpu.ReadMemoryBlock(0xE000E500, 4));   // past the NVIC priorities
                // Reads of unmapped addresses return null, while a write to one throws
                // InvalidMemoryAccessException.
                Assert.Throws<InvalidMemoryAccessException>(() => cpu.MemWrite(1u, 0x40007800));
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void SysTickCountsOnlyWhileTheCoreRuns()
        {
            using (var board = new TestBoard("systick"))
            {
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) >= 2));
                board.Cpu.Suspend();
                // Suspend is asynchronous, so the test waits until IsRunning turns false before
                // checking the timer.
                Assert.True(TestBoard.WaitFor(() => !board.Cpu.IsRunning));
                // COUNTFLAG clears when read, and no wrap sets it again.
                board.Cpu.MemReadWord(0xE000E010);
                // 50 ms gives SysTick time to wrap again if it were still counting.
                System.Threading.Thread.Sleep(50);
                // Bit 16 of SysTick's CTRL is COUNTFLAG.
                Assert.Equal(0u, board.Cpu.MemReadWord(0xE000E010) & 0x10000);
            }
        }

        [Fact]
        public void UsartConfigsMatchWithinTheBaudTolerance()
        {
            var terminal = new UsartConfig { BaudRate = 115200, DataBits = 8, Parity = Parity.None, StopBits = 1 };
            var near = terminal;
            // 16000000 / 139 is 115107, 93 below 115200, close enough to count as equal; 9600 is
            // not.
            near.BaudRate = 16000000 / 139;
            var far = terminal;
            far.BaudRate = 9600;
            var parity = terminal;
            parity.Parity = Parity.Even;
            Assert.True(terminal.Equals(near));
            Assert.False(terminal.Equals(far));
            // Equality also compares parity, so a config that differs only in parity is not equal.
            Assert.False(terminal.Equals(parity));
        }

        [Fact]
        public void TimerStartsWithTheResetAutoReload()
        {
            var cpu = new Stm32Cpu();
            try
            {
                cpu.MemWrite(1u, 0x40023840);              // RCC_APB1ENR: TIM2
                cpu.MemWrite(1u, 0x40000000);              // TIM2_CR1: CEN, ARR still all ones
                // Enabling the counter while ARR still has its reset value must succeed, and CR1
                // reads back with CEN set.
                Assert.Equal(1u, cpu.MemReadWord(0x40000000));
                // 16 MHz divided by PSC + 1, that is 16000, gives the 1 kHz count. The timer is
                // then enabled again and stopped, with no assertion needed beyond not throwing.
                cpu.MemWrite(15999u, 0x40000028);          // TIM2_PSC: a 1 kHz count
                cpu.MemWrite(1u, 0x40000000);
                cpu.MemWrite(0u, 0x40000000);
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void GpioBsrrSetWinsAndAPortResetClearsItsRegisters()
        {
            var cpu = new Stm32Cpu();
            try
            {
                cpu.MemWrite(8u, 0x40023830);              // RCC_AHB1ENR: GPIOD
                cpu.MemWrite(0x01000000u, 0x40020C00);     // GPIOD_MODER: PD12 output
                cpu.MemWrite(0x10001000u, 0x40020C18);     // BSRR: set and reset PD12
                // When BSRR sets and resets the same bit in one write, the set wins and ODR
                // becomes 0x1000.
                Assert.Equal(0x1000u, cpu.MemReadWord(0x40020C14));
                // RCC_AHB1RSTR bit 3 resets GPIOD, which clears both its MODER and its ODR.
                cpu.MemWrite(8u, 0x40023810);              // RCC_AHB1RSTR: GPIOD
                Assert.Equal(0u, cpu.MemReadWord(0x40020C00));
                Assert.Equal(0u, cpu.MemReadWord(0x40020C14));
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void HseReadsReadyOnceOn()
        {
            var cpu = new Stm32Cpu();
            try
            {
                // The read-modify-write keeps RCC_CR's other bits and adds only HSEON, bit 16.
                cpu.MemWrite(cpu.MemReadWord(0x40023800) | 1u << 16, 0x40023800);   // RCC_CR: HSEON
                // HSERDY, bit 17, reads as set at once, with no delay to wait through.
                Assert.Equal(1u << 17, cpu.MemReadWord(0x40023800) & 1u << 17);
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void I2cReceiverFetchesOnceAfterTheAddressAndStopReleasesTheBus()
        {
            var cpu = new Stm32Cpu();
            try
            {
                var bus = new System.Collections.Generic.List<string>();
                cpu.Peripherals.I2cMasterEvent += (s, e) =>
                {
                    bus.Add((e.IsAddr ? "A" : e.IsRead ? "R" : "W") + e.Data.ToString("X2"));
                    e.Ack = true;
                    if (e.IsRead)
                        e.Data = 0x99;
                };
                cpu.MemWrite(1u << 21, 0x40023840);        // RCC_APB1ENR: I2C1
                cpu.MemWrite(0x501u, 0x40005400);          // CR1: PE, ACK, START
                // 0xA1 is address 0x50 shifted left by one with the read bit set.
                cpu.MemWrite(0xA1u, 0x40005410);           // DR: address 0x50, read
                cpu.MemReadWord(0x40005414);               // SR1, then SR2 clears ADDR
                cpu.MemReadWord(0x40005418);
                // A second SR2 read must not start another byte fetch; the bus log shows only one
                // R.
                cpu.MemReadWord(0x40005418);               // SR2 polled again
                cpu.MemWrite(0x201u, 0x40005400);          // CR1: PE, STOP
                // The single byte fetched after the address, 0x99, is waiting in DR after STOP.
                Assert.Equal(0x99u, cpu.MemReadWord(0x40005410));
                // After STOP the controller has left master mode, so SR2's MSL bit reads 0.
                Assert.Equal(0u, cpu.MemReadWord(0x40005418) & 1);   // MSL
                cpu.MemReadWord(0x40005410);
                // Reading DR again fetches nothing more, so the log holds only the address and one
                // read.
                Assert.Equal(new[] { "AA1", "R00" }, bus);
            }
            finally
            {
                cpu.Kill();
            }
        }

        [Fact]
        public void AdcScanConvertsTheWholeSequenceAndReadingDataClearsEoc()
        {
            using (var board = new TestBoard(cpu => cpu.SetProgramMemory(TestBoard.Image(0xe7fe))))   // b .
            {
                var cpu = board.Cpu;
                // An internal channel has no pin, so the handler tells the two cases apart by
                // answering 77 for an undefined pin and 1234 otherwise.
                cpu.Peripherals.SampleAnalogData += (s, e) => e.Data = e.Pin.IsUndefined ? 77u : 1234u;
                board.Run();
                cpu.MemWrite(1u, 0x40023830);              // RCC_AHB1ENR: GPIOA
                cpu.MemWrite(0xCu, 0x40020000);            // GPIOA_MODER: PA1 analog
                cpu.MemWrite(1u << 8, 0x40023844);         // RCC_APB2ENR: ADC1
                cpu.MemWrite(1u << 8, 0x40012004);         // ADC_CR1: SCAN
                cpu.MemWrite(1u, 0x40012034);              // ADC_SQR3: channel 1, SQR1 L 0: one
                // 0x40000001 sets ADON, bit 0, and SWSTART, bit 30, which starts one conversion of
                // the sequence.
                cpu.MemWrite(0x40000001u, 0x40012008);     // ADC_CR2: ADON, SWSTART
                // SR bit 1 is EOC, set when the sequence is converted.
                Assert.True(TestBoard.WaitFor(() => (cpu.MemReadWord(0x40012000) & 2) != 0));
                Assert.Equal(1234u, cpu.MemReadWord(0x4001204C));
                // Reading the data register at offset 0x4C has cleared EOC.
                Assert.Equal(0u, cpu.MemReadWord(0x40012000) & 2);
                // Channel 16 is internal: it has no pin.
                cpu.MemWrite(16u, 0x40012034);
                cpu.MemWrite(0x40000001u, 0x40012008);
                Assert.True(TestBoard.WaitFor(() => (cpu.MemReadWord(0x40012000) & 2) != 0));
                Assert.Equal(77u, cpu.MemReadWord(0x4001204C));
            }
        }

        [Fact]
        public void SpiFindsMisoOnPB4AndDma1Streams0And2ReceiveForSpi3()
        {
            using (var board = new TestBoard(cpu => cpu.SetProgramMemory(TestBoard.Image(0xe7fe))))   // b .
            {
                var cpu = board.Cpu;
                McuPin miso = McuPin.Undefined;
                cpu.Peripherals.SpiMasterTransmitReceive += (s, e) => { miso = e.MisoPin; e.RxDataByte = 0xA5; };
                board.Run();
                cpu.MemWrite(2u | 1u << 21, 0x40023830);   // RCC_AHB1ENR: GPIOB, DMA1
                cpu.MemWrite(1u << 12, 0x40023844);        // RCC_APB2ENR: SPI1
                cpu.MemWrite(1u << 15, 0x40023840);        // RCC_APB1ENR: SPI3
                cpu.MemWrite(0x200u, 0x40020400);          // GPIOB_MODER: PB4 alternate
                // Each AFRL field is 4 bits wide, so PB4's field is bits 16 to 19, here set to
                // AF5.
                cpu.MemWrite(5u << 16, 0x40020420);        // GPIOB_AFRL: PB4 AF5
                cpu.MemWrite(0x44u, 0x40013000);           // SPI1_CR1: SPE, MSTR
                // Writing SPI1's DR starts an exchange, and the handler records which pin the
                // emulator took for MISO.
                cpu.MemWrite(0x3Cu, 0x4001300C);
                Assert.Equal(4, miso.Pin);
                Assert.Equal(GpioPort.GpioB, miso.Port);

                cpu.MemWrite(1u, 0x40003C04);              // SPI3_CR2: RXDMAEN
                cpu.MemWrite(0x44u, 0x40003C00);           // SPI3_CR1: SPE, MSTR
                foreach (uint stream in new uint[] { 0, 2 })
                {
                    // Stream registers start at 0x40026010 and are 0x18 apart, with NDTR, PAR and
                    // M0AR after CR. Each stream targets its own byte, so one stream's result
                    // cannot satisfy the other's check.
                    uint regs = 0x40026010 + stream * 0x18, target = 0x20000100 + stream;
                    cpu.MemWrite(1u, regs + 4);            // NDTR
                    cpu.MemWrite(0x40003C0Cu, regs + 8);   // PAR: SPI3_DR
                    cpu.MemWrite(target, regs + 12);       // M0AR
                    // 0x401 sets EN, bit 0, and MINC, bit 10, and leaves the channel field at 0.
                    cpu.MemWrite(0x401u, regs);            // CR: channel 0, MINC, EN
                    cpu.MemWrite(0x3Cu, 0x40003C0C);
                    // The enabled stream must move the received 0xA5 from SPI3's DR to its target
                    // byte.
                    Assert.True(TestBoard.WaitFor(() => cpu.ReadMemoryBlock(target, 1)[0] == 0xA5));
                }
            }
        }
    }
}
