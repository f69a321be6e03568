/*
 * Emulates a microcontroller's peripheral address space. The constructor builds each timer, SPI,
 * USART, I2C, ADC, GPIO, EXTI, SYSCFG and DMA model at a fixed base address, wires the DMA request
 * tables to the peripherals' request methods, and defines flash, RCC and PWR register blocks
 * backed by fields of this class; all of these, plus a bit-band object, go to the base class
 * through SetRegBlocks. Writes to the RCC clock configuration registers unpack bit fields and call
 * SetClockRates, which derives system, AHB and APB rates and pushes them into every peripheral.
 * The RCC reset and enable registers act directly on the peripheral objects. The public members
 * route external pin levels and received USART bytes in, fan event subscriptions out to the
 * peripheral instances, and work out which GPIO pins carry peripheral signals.
 */
using System;

namespace Emulator
{
    /// <summary>
    /// Holds one instance of each peripheral model plus the register state for flash, RCC and PWR.
    /// The RCC enable and reset registers keep no storage of their own and read or drive the
    /// instances' ClockEnabled and Reset members instead.
    /// </summary>
    public class PeripheralMemory : MemoryMappedRegisterBlocks
    {
        /// <summary>
        /// Peripheral instances created once in the constructor; each is also passed to
        /// SetRegBlocks, so the same object serves both as a register block and as a target of RCC
        /// clock and reset control.
        /// </summary>
        private TimerPeripheral timer2;
        private TimerPeripheral timer3;
        private TimerPeripheral timer4;
        private TimerPeripheral timer5;
        private SpiI2sPeripheral spi2;
        private SpiI2sPeripheral spi3;
        private UsartPeripheral usart2;
        private I2cPeripheral i2c1;
        private I2cPeripheral i2c2;
        private I2cPeripheral i2c3;
        /// <summary>
        /// TIM1 is the only AdvancedTimerPeripheral here and is fed the APB2 timer clock in
        /// SetClockRates.
        /// </summary>
        private AdvancedTimerPeripheral timer1;
        private UsartPeripheral usart1;
        private UsartPeripheral usart6;
        private AdcPeripheral adc1;
        private SpiI2sPeripheral spi1;
        private SpiI2sPeripheral spi4;
        private SysCfgPeripheral sysCfg;
        private ExtiPeripheral exti;
        private TimerPeripheral timer9;
        private TimerPeripheral timer10;
        private TimerPeripheral timer11;
        private SpiI2sPeripheral spi5;
        private GpioPeripheral gpioA;
        private GpioPeripheral gpioB;
        private GpioPeripheral gpioC;
        private GpioPeripheral gpioD;
        private GpioPeripheral gpioE;
        private GpioPeripheral gpioH;

        /// <summary>
        /// Flash interface register values. They are read and written whole by the flash block with
        /// no side effects; Reset gives them their starting values.
        /// </summary>
        private uint flash_acr;
        private uint flash_keyr;
        private uint flash_optkeyr;
        private uint flash_sr;
        private uint flash_cr;
        private uint flash_optcr;
        /// <summary>
        /// Register block over the six flash_* fields, created in the constructor after Reset has
        /// set them.
        /// </summary>
        private MemoryMappedRegisterBlock flashInterfaceRegs;

        /// <summary>
        /// RCC bit fields held separately rather than as whole registers. The RCC getters shift
        /// them back into place and the setters mask them out, so bits without a field here read
        /// back as 0.
        /// </summary>
        private uint rcc_cr_hsion;
        private uint rcc_cr_hsitrim;
        private uint rcc_cr_hseon;
        private uint rcc_cr_hsebyp;
        private uint rcc_cr_csson;
        private uint rcc_cr_pllon;
        private uint rcc_cr_plli2son;
        private uint rcc_pllcfgr_pllq;
        private uint rcc_pllcfgr_pllsrc;
        private uint rcc_pllcfgr_pllp;
        private uint rcc_pllcfgr_plln;
        private uint rcc_pllcfgr_pllm;
        private uint rcc_cfgr_mco2;
        private uint rcc_cfgr_mco2pre;
        private uint rcc_cfgr_mco1pre;
        private uint rcc_cfgr_i2ssrc;
        private uint rcc_cfgr_mco1;
        private uint rcc_cfgr_rtcpre;
        private uint rcc_cfgr_ppre2;
        private uint rcc_cfgr_ppre1;
        private uint rcc_cfgr_hpre;
        private uint rcc_cfgr_sw;
        private uint rcc_cir;
        private uint rcc_ahb1lpenr;
        private uint rcc_ahb2lpenr;
        private uint rcc_apb1lpenr;
        private uint rcc_apb2lpenr;
        private uint rcc_bdcr;
        private uint rcc_csr_lsion;
        private uint rcc_sscgr;
        private uint rcc_plli2scfgr;
        private uint rcc_dckcfgr_timpre;
        /// <summary>
        /// RCC register block whose lambdas close over the rcc_* fields and several peripheral
        /// instances.
        /// </summary>
        private MemoryMappedRegisterBlock rcc;
        /// <summary>
        /// Rates in Hz produced by SetClockRates; the timer rates can be up to four times the
        /// matching peripheral bus rate, depending on the APB divisor and TIMPRE.
        /// </summary>
        private int sysClkRate;
        private int hClkRate;
        private int apb1PeriphClkRate;
        private int apb1TimerClkRate;
        private int apb2PeriphClkRate;
        private int apb2TimerClkRate;

        /// <summary>
        /// PWR register values, stored and returned unchanged by the pwr block.
        /// </summary>
        private uint pwr_cr;
        private uint pwr_csr;
        private MemoryMappedRegisterBlock pwr;

        private DmaController dma1;
        private DmaController dma2;
        /// <summary>
        /// Receives the AHB rate from SetClockRates through its AhbClock property; it is given no
        /// other input in this class.
        /// </summary>
        private InternalPeripheralMemory internalPeripherals;
        /// <summary>
        /// Bit-band object constructed over this instance and registered last among the blocks.
        /// </summary>
        private BitBandMemory bitBandPeriphMem;

        /// <summary>
        /// Construction order matters: peripherals first, then the GPIO ports that take exti and
        /// sysCfg, then DMA controllers and their request tables, then Reset, and only then the
        /// flash, RCC and PWR blocks and the bit-band object, all of which are finally handed to
        /// SetRegBlocks.
        /// </summary>
        public PeripheralMemory(Stm32Cpu cpu, InternalPeripheralMemory internalPeripherals)
        {
            this.internalPeripherals = internalPeripherals;

            // Timers 2 to 5, the SPIs and the USARTs receive the CPU and an Stm32Irq number; I2C1
            // to I2C3, TIM1, the ADC, SYSCFG and TIM9 to TIM11 are built from an address alone,
            // and EXTI gets the CPU without an IRQ number.
            timer2 = new GpType1TimerPeripheral(0x40000000, cpu, (int)Stm32Irq.TIM2);
            timer3 = new GpType1TimerPeripheral(0x40000400, cpu, (int)Stm32Irq.TIM3);
            timer4 = new GpType1TimerPeripheral(0x40000800, cpu, (int)Stm32Irq.TIM4);
            timer5 = new GpType1TimerPeripheral(0x40000c00, cpu, (int)Stm32Irq.TIM5);
            spi2 = new SpiI2sPeripheral(0x40003800, cpu, (int)Stm32Irq.SPI2);
            spi3 = new SpiI2sPeripheral(0x40003c00, cpu, (int)Stm32Irq.SPI3);
            usart2 = new UsartPeripheral(0x40004400, cpu, (int)Stm32Irq.USART2);
            i2c1 = new I2cPeripheral(0x40005400);
            i2c2 = new I2cPeripheral(0x40005800);
            i2c3 = new I2cPeripheral(0x40005c00);
            timer1 = new AdvancedTimerPeripheral(0x40010000);
            usart1 = new UsartPeripheral(0x40011000, cpu, (int)Stm32Irq.USART1);
            usart6 = new UsartPeripheral(0x40011400, cpu, (int)Stm32Irq.USART6);
            adc1 = new AdcPeripheral(0x40012000);
            spi1 = new SpiI2sPeripheral(0x40013000, cpu, (int)Stm32Irq.SPI1);
            spi4 = new SpiI2sPeripheral(0x40013400, cpu, (int)Stm32Irq.SPI4);
            sysCfg = new SysCfgPeripheral(0x40013800);
            exti = new ExtiPeripheral(0x40013c00, cpu);
            timer9 = new GpType2TimerPeripheral(0x40014000);
            timer10 = new GpType2TimerPeripheral(0x40014400);
            timer11 = new GpType2TimerPeripheral(0x40014800);
            spi5 = new SpiI2sPeripheral(0x40015000, cpu, (int)Stm32Irq.SPI5);
            // The GPIO ports come after exti and sysCfg because they take those instances, plus
            // this object, as constructor arguments; moving these lines above them would pass null
            // references.
            gpioA = new GpioPeripheral(GpioPort.GpioA, 0x40020000, this, exti, sysCfg);
            gpioB = new GpioPeripheral(GpioPort.GpioB, 0x40020400, this, exti, sysCfg);
            gpioC = new GpioPeripheral(GpioPort.GpioC, 0x40020800, this, exti, sysCfg);
            gpioD = new GpioPeripheral(GpioPort.GpioD, 0x40020c00, this, exti, sysCfg);
            gpioE = new GpioPeripheral(GpioPort.GpioE, 0x40021000, this, exti, sysCfg);
            gpioH = new GpioPeripheral(GpioPort.GpioH, 0x40021c00, this, exti, sysCfg);
            // The eight IRQ numbers are listed for streams 0 to 7 in order, one array element per
            // stream, and the same pattern is used for the second controller below.
            dma1 = new DmaController(0x40026000, cpu, new int[] { (int)Stm32Irq.DMA1STR0, (int)Stm32Irq.DMA1STR1, (int)Stm32Irq.DMA1STR2, (int)Stm32Irq.DMA1STR3, (int)Stm32Irq.DMA1STR4, (int)Stm32Irq.DMA1STR5, (int)Stm32Irq.DMA1STR6, (int)Stm32Irq.DMA1STR7 });
            dma2 = new DmaController(0x40026400, cpu, new int[] { (int)Stm32Irq.DMA2STR0, (int)Stm32Irq.DMA2STR1, (int)Stm32Irq.DMA2STR2, (int)Stm32Irq.DMA2STR3, (int)Stm32Irq.DMA2STR4, (int)Stm32Irq.DMA2STR5, (int)Stm32Irq.DMA2STR6, (int)Stm32Irq.DMA2STR7 });

            // An 8 by 8 grid of DmaRequest objects, each wrapping a bool-returning request method
            // of a peripheral; null cells have no source. Where several timer requests share a
            // cell, a lambda ORs them so the cell reports a request when any of them does, for
            // example TIM2 update or channel 3 in the second row, fourth column. Because ||
            // short-circuits, the later method in such a lambda is not called once an earlier one
            // returns true.
            dma1.SetupRequests(new DmaRequest[8, 8]
            {
                { new DmaRequest(spi3.DmaReqRx), new DmaRequest(i2c1.DmaReqRx), new DmaRequest(timer4.DmaReqCh1), null, null, null, new DmaRequest(() => timer5.DmaReqCh3() || timer5.DmaReqUp()), null },
                { new DmaRequest(i2c1.DmaReqTx), new DmaRequest(i2c3.DmaReqRx), null, new DmaRequest(() => timer2.DmaReqUp() || timer2.DmaReqCh3()), null, null, new DmaRequest(() => timer5.DmaReqCh4() || timer5.DmaReqTrig()), null },
                { new DmaRequest(spi3.DmaReqRx), null, null, new DmaRequest(i2c3.DmaReqRx), null, new DmaRequest(() => timer3.DmaReqCh4() || timer3.DmaReqUp()), new DmaRequest(timer5.DmaReqCh1), new DmaRequest(i2c2.DmaReqRx) },
                { new DmaRequest(spi2.DmaReqRx), null, new DmaRequest(timer4.DmaReqCh2), null, null, null, new DmaRequest(() => timer5.DmaReqCh4() || timer5.DmaReqTrig()), new DmaRequest(i2c2.DmaReqRx) },
                { new DmaRequest(spi2.DmaReqTx), null, null, new DmaRequest(i2c3.DmaReqTx), null, new DmaRequest(() => timer3.DmaReqCh1() || timer3.DmaReqTrig()), new DmaRequest(timer5.DmaReqCh2), null },
                { new DmaRequest(spi3.DmaReqTx), new DmaRequest(i2c1.DmaReqRx), null, new DmaRequest(timer2.DmaReqCh1), new DmaRequest(usart2.DmaReqRx), new DmaRequest(timer3.DmaReqCh2), new DmaRequest(i2c3.DmaReqTx), null },
                { null, new DmaRequest(i2c1.DmaReqTx), new DmaRequest(timer4.DmaReqUp), new DmaRequest(() => timer2.DmaReqCh2() || timer2.DmaReqCh4()), new DmaRequest(usart2.DmaReqTx), null, new DmaRequest(timer5.DmaReqUp), null },
                { new DmaRequest(spi3.DmaReqTx), new DmaRequest(i2c1.DmaReqTx), new DmaRequest(timer4.DmaReqCh3), new DmaRequest(() => timer2.DmaReqUp() || timer2.DmaReqCh4()), null, new DmaRequest(timer3.DmaReqCh3), new DmaRequest(usart2.DmaReqRx), new DmaRequest(i2c2.DmaReqTx) },
            });

            // Same layout for the second controller. Some sources occupy more than one cell, such
            // as spi1.DmaReqRx in the first and third rows or usart6.DmaReqTx in the last two
            // rows, so one peripheral request can feed several places in the grid.
            dma2.SetupRequests(new DmaRequest[8, 8]
            {
                { new DmaRequest(adc1.DmaReq), null, null, new DmaRequest(spi1.DmaReqRx), new DmaRequest(spi4.DmaReqRx), null, new DmaRequest(timer1.DmaReqTrig), null },
                { null, null, null, null, new DmaRequest(spi4.DmaReqTx), new DmaRequest(usart6.DmaReqRx), new DmaRequest(timer1.DmaReqCh1), null },
                { null, null, new DmaRequest(spi1.DmaReqTx), new DmaRequest(spi1.DmaReqRx), new DmaRequest(usart1.DmaReqRx), new DmaRequest(usart6.DmaReqRx), new DmaRequest(timer1.DmaReqCh2), null },
                { null, null, new DmaRequest(spi5.DmaReqRx), new DmaRequest(spi1.DmaReqTx), null, new DmaRequest(spi4.DmaReqRx), new DmaRequest(timer1.DmaReqCh1), null },
                { new DmaRequest(adc1.DmaReq), null, new DmaRequest(spi5.DmaReqTx), null, new DmaRequest(spi4.DmaReqRx), new DmaRequest(spi4.DmaReqTx), new DmaRequest(() => timer1.DmaReqCh4() || timer1.DmaReqTrig() || timer1.DmaReqCom()), null },
                { null, null, null, new DmaRequest(spi1.DmaReqTx), new DmaRequest(usart1.DmaReqRx), new DmaRequest(spi5.DmaReqTx), new DmaRequest(timer1.DmaReqUp), new DmaRequest(spi5.DmaReqRx) },
                { new DmaRequest(() => timer1.DmaReqCh1() || timer1.DmaReqCh2() || timer1.DmaReqCh3()), null, null, null, null, new DmaRequest(usart6.DmaReqTx), new DmaRequest(timer1.DmaReqCh3), new DmaRequest(spi5.DmaReqTx) },
                { null, null, null, null, new DmaRequest(usart1.DmaReqTx), new DmaRequest(usart6.DmaReqTx), null, null },
            });

            // Reset must run here, after every peripheral and both DMA controllers exist, because
            // it resets each of them and then calls SetClockRates, which assigns ClockRate on all
            // of them and would hit null references earlier.
            Reset();

            // Each getter returns its field and each setter overwrites the whole value, so writes
            // to these six registers change nothing else in the emulator.
            flashInterfaceRegs = new MemoryMappedRegisterBlock(0x40023c00, new MemoryMappedRegister[] {
                new MemoryMappedRegister { GetFunc = () => flash_acr, SetFunc = val => { flash_acr = val; } },
                new MemoryMappedRegister { GetFunc = () => flash_keyr, SetFunc = val => { flash_keyr = val; } },
                new MemoryMappedRegister { GetFunc = () => flash_optkeyr, SetFunc = val => { flash_optkeyr = val; } },
                new MemoryMappedRegister { GetFunc = () => flash_sr, SetFunc = val => { flash_sr = val; } },
                new MemoryMappedRegister { GetFunc = () => flash_cr, SetFunc = val => { flash_cr = val; } },
                new MemoryMappedRegister { GetFunc = () => flash_optcr, SetFunc = val => { flash_optcr = val; } },
            });

            // RCC registers unpack written values into the rcc_* fields and pack them again on
            // read. Entries whose getter returns 0 and whose setter is empty fill slots in the
            // sequence so that the later entries keep their places in the array.
            rcc = new MemoryMappedRegisterBlock(0x40023800, new MemoryMappedRegister[] {
                new MemoryMappedRegister
                {
                     // Each enable flag is ORed in at its own bit and again one bit higher, so the
                     // matching ready bit reads as set as soon as the enable is written. The trim
                     // field is stored unshifted and ORed back in place, so after Reset (HSION 1,
                     // trim 0x80) this register reads 0x83.
                     GetFunc = () => 
                        (rcc_cr_hsion << 0) |
                        (rcc_cr_hsion << 1) |
                        (rcc_cr_hsitrim << 0) |
                        (rcc_cr_hseon << 16) |
                        (rcc_cr_hseon << 17) |
                        (rcc_cr_hsebyp << 18) |
                        (rcc_cr_csson << 19) |
                        (rcc_cr_pllon << 24) |
                        (rcc_cr_pllon << 25) |
                        (rcc_cr_plli2son << 26) |
                        (rcc_cr_plli2son << 27),

                     SetFunc = val =>
                     {
                         // The ready bits 1, 17, 25 and 27 are not stored; they come only from the
                         // enable fields in the getter, and writes to them are ignored.
                         rcc_cr_hsion = (val >> 0) & 0x01;
                         // The mask is applied without shifting, so bits 3 to 7 of the written
                         // value are kept in their original positions and the getter can OR them
                         // back directly.
                         rcc_cr_hsitrim = (val >> 0) & 0xf8;
                         rcc_cr_hseon = (val >> 16) & 0x01;
                         // HSEBYP and CSSON are stored and read back at their single bits, with no
                         // mirrored ready bit.
                         rcc_cr_hsebyp = (val >> 18) & 0x01;
                         rcc_cr_csson = (val >> 19) & 0x01;
                         rcc_cr_pllon = (val >> 24) & 0x01;
                         rcc_cr_plli2son = (val >> 26) & 0x01;
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () =>
                        (rcc_pllcfgr_pllq << 24) |
                        (rcc_pllcfgr_pllsrc << 22) |
                        (rcc_pllcfgr_pllp << 16) |
                        (rcc_pllcfgr_plln << 6) |
                        (rcc_pllcfgr_pllm << 0),

                     SetFunc = val =>
                     {
                         // Each PLL field is masked to its width after shifting. With the reset
                         // fields (Q 4, SRC 0, P 0, N 192, M 16) the getter returns 4 << 24 | 192
                         // << 6 | 16 = 0x04003010.
                         rcc_pllcfgr_pllq = 0x0f & (val >> 24);
                         rcc_pllcfgr_pllsrc = 0x01 & (val >> 22);
                         rcc_pllcfgr_pllp = 0x03 & (val >> 16);
                         rcc_pllcfgr_plln = 0x1ff & (val >> 6);
                         rcc_pllcfgr_pllm = 0x3f & (val >> 0);
                         // Recomputes every rate right after the new PLL fields are stored, so a
                         // PLL change reaches the peripherals even while the PLL is not the
                         // selected system clock.
                         SetClockRates();
                     }
                },

                new MemoryMappedRegister
                {
                     GetFunc = () =>
                        (rcc_cfgr_mco2 << 30) |
                        (rcc_cfgr_mco2pre << 27) |
                        (rcc_cfgr_mco1pre << 24) |
                        (rcc_cfgr_i2ssrc << 23) |
                        (rcc_cfgr_mco1 << 21) |
                        (rcc_cfgr_rtcpre << 16) |
                        (rcc_cfgr_ppre2 << 13) |
                        (rcc_cfgr_ppre1 << 10) |
                        (rcc_cfgr_hpre << 4) |
                        (rcc_cfgr_sw << 2) |
                        (rcc_cfgr_sw << 0),

                     SetFunc = val =>
                     {
                         // Fields are stored masked to their widths; bits outside these fields are
                         // dropped and read back as 0.
                         rcc_cfgr_mco2 = 0x03 & (val >> 30);
                         rcc_cfgr_mco2pre = 0x07 & (val >> 27);
                         rcc_cfgr_mco1pre = 0x07 & (val >> 24);
                         rcc_cfgr_i2ssrc = 0x01 & (val >> 23);
                         rcc_cfgr_mco1 = 0x03 & (val >> 21);
                         // The RTC prescaler field is five bits wide, from bit 16 to bit 20.
                         rcc_cfgr_rtcpre = 0x1f & (val >> 16);
                         rcc_cfgr_ppre2 = 0x07 & (val >> 13);
                         rcc_cfgr_ppre1 = 0x07 & (val >> 10);
                         rcc_cfgr_hpre = 0x0f & (val >> 4);
                         // SW keeps only bits 0 and 1, but the getter ORs it in at bit 0 and bit
                         // 2, so the status field mirrors the selection at once: writing SW = 2
                         // reads back 0x0A in the low nibble.
                         rcc_cfgr_sw = 0x03 & (val >> 0);
                         // Called after every field is updated, so the HPRE, PPRE1, PPRE2 and SW
                         // values written together take effect as one consistent set.
                         SetClockRates();
                     }
                },

                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_cir,
                     SetFunc = val => rcc_cir = val,
                },

                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val =>
                     {
                         // Each set bit calls that peripheral's Reset once during the write; clear
                         // bits do nothing, and the register always reads 0, so there is no held
                         // reset state. Writing 0x00200001 resets DMA1 and GPIOA.
                         if (((val >> 22) & 0x01) == 0x01) dma2.Reset();
                         if (((val >> 21) & 0x01) == 0x01) dma1.Reset();
                         if (((val >> 7) & 0x01) == 0x01) gpioH.Reset();
                         if (((val >> 4) & 0x01) == 0x01) gpioE.Reset();
                         if (((val >> 3) & 0x01) == 0x01) gpioD.Reset();
                         if (((val >> 2) & 0x01) == 0x01) gpioC.Reset();
                         if (((val >> 1) & 0x01) == 0x01) gpioB.Reset();
                         if (((val >> 0) & 0x01) == 0x01) gpioA.Reset();
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val =>
                     {
                         // APB1 reset bits work the same way: bit 0 resets TIM2 up to bit 23 for
                         // I2C3, and writing 0x00020001 resets TIM2 and USART2 only.
                         if (((val >> 23) & 0x01) == 0x01) i2c3.Reset();
                         if (((val >> 22) & 0x01) == 0x01) i2c2.Reset();
                         if (((val >> 21) & 0x01) == 0x01) i2c1.Reset();
                         if (((val >> 17) & 0x01) == 0x01) usart2.Reset();
                         if (((val >> 15) & 0x01) == 0x01) spi3.Reset();
                         if (((val >> 14) & 0x01) == 0x01) spi2.Reset();
                         if (((val >> 3) & 0x01) == 0x01) timer5.Reset();
                         if (((val >> 2) & 0x01) == 0x01) timer4.Reset();
                         if (((val >> 1) & 0x01) == 0x01) timer3.Reset();
                         if (((val >> 0) & 0x01) == 0x01) timer2.Reset();
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val =>
                     {
                         // APB2 reset bits cover TIM1 at bit 0 through SPI5 at bit 20; bits not
                         // listed here are ignored.
                         if (((val >> 20) & 0x01) == 0x01) spi5.Reset();
                         if (((val >> 18) & 0x01) == 0x01) timer11.Reset();
                         if (((val >> 17) & 0x01) == 0x01) timer10.Reset();
                         if (((val >> 16) & 0x01) == 0x01) timer9.Reset();
                         if (((val >> 14) & 0x01) == 0x01) sysCfg.Reset();
                         if (((val >> 13) & 0x01) == 0x01) spi4.Reset();
                         if (((val >> 12) & 0x01) == 0x01) spi1.Reset();
                         if (((val >> 8) & 0x01) == 0x01) adc1.Reset();
                         if (((val >> 5) & 0x01) == 0x01) usart6.Reset();
                         if (((val >> 4) & 0x01) == 0x01) usart1.Reset();
                         if (((val >> 0) & 0x01) == 0x01) timer1.Reset();
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () =>
                     {
                         // The value is rebuilt on every read from the peripherals' ClockEnabled
                         // flags, so the enable state lives in the peripherals only. With all six
                         // GPIO ports and DMA1 enabled this returns 0x0020009F.
                         uint ahb1enr = 0;
                         if (dma2.ClockEnabled) ahb1enr |= (uint)(1 << 22);
                         if (dma1.ClockEnabled) ahb1enr |= (uint)(1 << 21);
                         if (gpioH.ClockEnabled) ahb1enr |= (uint)(1 << 7);
                         if (gpioE.ClockEnabled) ahb1enr |= (uint)(1 << 4);
                         if (gpioD.ClockEnabled) ahb1enr |= (uint)(1 << 3);
                         if (gpioC.ClockEnabled) ahb1enr |= (uint)(1 << 2);
                         if (gpioB.ClockEnabled) ahb1enr |= (uint)(1 << 1);
                         if (gpioA.ClockEnabled) ahb1enr |= (uint)(1 << 0);
                         return ahb1enr;
                     },
                     SetFunc = val =>
                     {
                         // Every listed flag is assigned on each write, so a 0 bit disables that
                         // peripheral's clock rather than leaving it unchanged; bits outside these
                         // positions are discarded.
                         dma2.ClockEnabled = ((val >> 22) & 0x01) == 0x01;
                         dma1.ClockEnabled = ((val >> 21) & 0x01) == 0x01;
                         gpioH.ClockEnabled = ((val >> 7) & 0x01) == 0x01;
                         gpioE.ClockEnabled = ((val >> 4) & 0x01) == 0x01;
                         gpioD.ClockEnabled = ((val >> 3) & 0x01) == 0x01;
                         gpioC.ClockEnabled = ((val >> 2) & 0x01) == 0x01;
                         gpioB.ClockEnabled = ((val >> 1) & 0x01) == 0x01;
                         gpioA.ClockEnabled = ((val >> 0) & 0x01) == 0x01;
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 
                     {
                         // Same composition for the APB1 peripherals; with TIM2 and USART2 enabled
                         // the read returns 0x00020001.
                         uint apb1enr = 0;
                         if (i2c3.ClockEnabled) apb1enr |= (uint)(1 << 23);
                         if (i2c2.ClockEnabled) apb1enr |= (uint)(1 << 22);
                         if (i2c1.ClockEnabled) apb1enr |= (uint)(1 << 21);
                         if (usart2.ClockEnabled) apb1enr |= (uint)(1 << 17);
                         if (spi3.ClockEnabled) apb1enr |= (uint)(1 << 15);
                         if (spi2.ClockEnabled) apb1enr |= (uint)(1 << 14);
                         if (timer5.ClockEnabled) apb1enr |= (uint)(1 << 3);
                         if (timer4.ClockEnabled) apb1enr |= (uint)(1 << 2);
                         if (timer3.ClockEnabled) apb1enr |= (uint)(1 << 1);
                         if (timer2.ClockEnabled) apb1enr |= (uint)(1 << 0);
                         return apb1enr;
                     },
                     SetFunc = val =>
                     {
                         // As with the AHB1 enables, a write sets or clears every listed flag, so
                         // firmware must write back the full value to change a single bit.
                         i2c3.ClockEnabled = ((val >> 23) & 0x01) == 0x01;
                         i2c2.ClockEnabled = ((val >> 22) & 0x01) == 0x01;
                         i2c1.ClockEnabled = ((val >> 21) & 0x01) == 0x01;
                         usart2.ClockEnabled = ((val >> 17) & 0x01) == 0x01;
                         spi3.ClockEnabled = ((val >> 15) & 0x01) == 0x01;
                         spi2.ClockEnabled = ((val >> 14) & 0x01) == 0x01;
                         timer5.ClockEnabled = ((val >> 3) & 0x01) == 0x01;
                         timer4.ClockEnabled = ((val >> 2) & 0x01) == 0x01;
                         timer3.ClockEnabled = ((val >> 1) & 0x01) == 0x01;
                         timer2.ClockEnabled = ((val >> 0) & 0x01) == 0x01;
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 
                     {
                         // APB2 enables read from the peripherals; with USART1 and SPI1 enabled
                         // the result is 0x00001010.
                         uint apb2enr = 0;
                         if (spi5.ClockEnabled) apb2enr |= (uint)(1 << 20);
                         if (timer11.ClockEnabled) apb2enr |= (uint)(1 << 18);
                         if (timer10.ClockEnabled) apb2enr |= (uint)(1 << 17);
                         if (timer9.ClockEnabled) apb2enr |= (uint)(1 << 16);
                         if (sysCfg.ClockEnabled) apb2enr |= (uint)(1 << 14);
                         if (spi4.ClockEnabled) apb2enr |= (uint)(1 << 13);
                         if (spi1.ClockEnabled) apb2enr |= (uint)(1 << 12);
                         if (adc1.ClockEnabled) apb2enr |= (uint)(1 << 8);
                         if (usart6.ClockEnabled) apb2enr |= (uint)(1 << 5);
                         if (usart1.ClockEnabled) apb2enr |= (uint)(1 << 4);
                         if (timer1.ClockEnabled) apb2enr |= (uint)(1 << 0);
                         return apb2enr;
                     },
                     SetFunc = val =>
                     {
                         // Each write replaces all eleven APB2 enable flags at once.
                         spi5.ClockEnabled = ((val >> 20) & 0x01) == 0x01;
                         timer11.ClockEnabled = ((val >> 18) & 0x01) == 0x01;
                         timer10.ClockEnabled = ((val >> 17) & 0x01) == 0x01;
                         timer9.ClockEnabled = ((val >> 16) & 0x01) == 0x01;
                         sysCfg.ClockEnabled = ((val >> 14) & 0x01) == 0x01;
                         spi4.ClockEnabled = ((val >> 13) & 0x01) == 0x01;
                         spi1.ClockEnabled = ((val >> 12) & 0x01) == 0x01;
                         adc1.ClockEnabled = ((val >> 8) & 0x01) == 0x01;
                         usart6.ClockEnabled = ((val >> 5) & 0x01) == 0x01;
                         usart1.ClockEnabled = ((val >> 4) & 0x01) == 0x01;
                         timer1.ClockEnabled = ((val >> 0) & 0x01) == 0x01;
                     }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_ahb1lpenr,
                     SetFunc = val => { rcc_ahb1lpenr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_ahb2lpenr,
                     SetFunc = val => { rcc_ahb2lpenr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_apb1lpenr,
                     SetFunc = val => { rcc_apb1lpenr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_apb2lpenr,
                     SetFunc = val => { rcc_apb2lpenr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_bdcr,
                     SetFunc = val => { rcc_bdcr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () =>
                     {
                         // LSION is returned at bit 0 and again at bit 1, so the ready flag
                         // follows the enable immediately; every other bit reads 0.
                         return (rcc_csr_lsion << 0) |
                                (rcc_csr_lsion << 1);
                     },
                     SetFunc = val => { rcc_csr_lsion = 0x01 & val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_sscgr,
                     SetFunc = val => { rcc_sscgr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_plli2scfgr,
                     SetFunc = val => { rcc_plli2scfgr = val; }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => 0,
                     SetFunc = val => { }
                },
                new MemoryMappedRegister
                {
                     GetFunc = () => rcc_dckcfgr_timpre << 24,
                     SetFunc = val => { rcc_dckcfgr_timpre = (val >> 24) & 0x01; }
                },
            });

            pwr = new MemoryMappedRegisterBlock(0x40007000, new MemoryMappedRegister[]
            {
                new MemoryMappedRegister
                {
                    // PWR control and status are kept as whole values and returned unchanged.
                    GetFunc = () => pwr_cr,
                    SetFunc = val => { pwr_cr = val; }
                },
                new MemoryMappedRegister
                {
                    GetFunc = () => pwr_csr,
                    SetFunc = val => { pwr_csr = val; }
                },
            });

            // The bit-band object receives this instance together with 0x40000000, 0x42000000 and
            // a size of 32 * 1024 * 1024 = 33554432 bytes.
            bitBandPeriphMem = new BitBandMemory(this, 0x40000000, 0x42000000, 32 * 1024 * 1024);

            // Every block built above, including the RCC, flash and PWR register blocks and the
            // bit-band object, is handed to the base class here; a new peripheral has to be added
            // both as a field and to this list.
            SetRegBlocks(new IMemory[]
            {
                timer2, timer3, timer4, timer5, spi2, spi3, usart2, i2c1, i2c2, i2c3,
                pwr, timer1, usart1, usart6, adc1, spi1, spi4, sysCfg, exti, timer9, timer10,
                timer11, spi5, gpioA, gpioB, gpioC, gpioD, gpioE, gpioH, rcc, flashInterfaceRegs,
                dma1, dma2, bitBandPeriphMem,
            });
        }

        /// <summary>
        /// Passes Kill on to the two DMA controllers and the ADC, the same three instances that
        /// Suspend and Run control.
        /// </summary>
        public void Kill()
        {
            dma1.Kill();
            dma2.Kill();
            adc1.Kill();
        }

        /// <summary>
        /// Recomputes every clock rate from the stored RCC fields and gives each peripheral the
        /// rate of its bus. It runs from Reset and from writes to the PLL and clock configuration
        /// registers only, so a TIMPRE write is stored but used only the next time one of those
        /// runs.
        /// </summary>
        private void SetClockRates()
        {
            // The HSE path is modelled as 0 Hz, so choosing it, directly or as the PLL input,
            // makes every derived rate 0.
            switch (rcc_cfgr_sw)
            {
                case 0: //HSI selected as SYSCLK
                    sysClkRate = 16000000;
                    break;
                case 1: //HSE selected as SYSCLK
                    sysClkRate = 0;
                    break;
                case 2: //PLL selected as SYSCLK
                    int pllRate = 0;
                    switch (rcc_pllcfgr_pllsrc)
                    {
                        case 0: //HSI selected as clock source for PLL
                            pllRate = 16000000;
                            break;
                        case 1: //HSE selected as clock source for PLL
                            pllRate = 0;
                            break;
                    }
                    // Dividing by PLLM before multiplying by PLLN keeps the value within int: with
                    // the reset fields 16000000 / 16 = 1000000, then times 192 gives 192000000,
                    // whereas 16000000 * 192 first would exceed int.MaxValue.
                    pllRate /= (int)rcc_pllcfgr_pllm;
                    pllRate *= (int)rcc_pllcfgr_plln;
                    // PLLP field values 0, 1, 2 and 3 give divisors 2, 4, 6 and 8; with the reset
                    // value 0 the example above yields 192000000 / 2 = 96000000 Hz.
                    int pllP = (int)(rcc_pllcfgr_pllp * 2 + 2);
                    sysClkRate = pllRate / pllP;
                    break;
                case 3: //Reserved
                    sysClkRate = 16000000;
                    break;
            }

            // HPRE values 0 to 7 leave the divisor at 1; only values 8 to 15 divide.
            int hclkDivisor = 1;

            // The low three bits choose among 2, 4, 8, 16, 64, 128, 256 and 512, with no divide by
            // 32: HPRE 9 gives 9 & 7 = 1, a divisor of 4.
            if (rcc_cfgr_hpre >= 8)
            {
                switch (rcc_cfgr_hpre & 0x7)
                {
                    case 0: //sysClk divided by 2
                        hclkDivisor = 2;
                        break;
                    case 1: //sysClk divided by 4
                        hclkDivisor = 4;
                        break;
                    case 2: //sysClk divided by 8
                        hclkDivisor = 8;
                        break;
                    case 3: //sysClk divided by 16
                        hclkDivisor = 16;
                        break;
                    case 4: //sysClk divided by 64
                        hclkDivisor = 64;
                        break;
                    case 5: //sysClk divided by 128
                        hclkDivisor = 128;
                        break;
                    case 6: //sysClk divided by 256
                        hclkDivisor = 256;
                        break;
                    case 7: //sysClk divided by 512
                        hclkDivisor = 512;
                        break;
                }
            }

            // Integer division; with a 96 MHz system clock and HPRE 9 the AHB rate is 96000000 / 4
            // = 24000000.
            hClkRate = sysClkRate / hclkDivisor;

            int apb1Divisor = 1;

            // PPRE1 values 0 to 3 mean no division; 4 to 7 give divisors 2, 4, 8 and 16 through
            // the low two bits, so PPRE1 5 means divide by 4.
            if (rcc_cfgr_ppre1 >= 4)
            {
                switch (rcc_cfgr_ppre1 & 0x3)
                {
                    case 0:
                        apb1Divisor = 2;
                        break;
                    case 1:
                        apb1Divisor = 4;
                        break;
                    case 2:
                        apb1Divisor = 8;
                        break;
                    case 3:
                        apb1Divisor = 16;
                        break;
                }
            }

            int apb2Divisor = 1;

            // PPRE2 is decoded exactly like PPRE1 above.
            if (rcc_cfgr_ppre2 >= 4)
            {
                switch (rcc_cfgr_ppre2 & 0x3)
                {
                    case 0:
                        apb2Divisor = 2;
                        break;
                    case 1:
                        apb2Divisor = 4;
                        break;
                    case 2:
                        apb2Divisor = 8;
                        break;
                    case 3:
                        apb2Divisor = 16;
                        break;
                }
            }

            // With a 96 MHz AHB rate and PPRE1 5 the APB1 bus runs at 24 MHz; an APB2 divisor of 1
            // leaves it at 96 MHz.
            apb1PeriphClkRate = hClkRate / apb1Divisor;
            apb2PeriphClkRate = hClkRate / apb2Divisor;

            // With TIMPRE 0 the timers run at the bus rate when the divisor is 1 and at twice it
            // otherwise: a 96 MHz AHB rate with an APB1 divisor of 2 gives peripherals 48 MHz and
            // timers 96 MHz.
            if (rcc_dckcfgr_timpre == 0)
            {
                if (apb1Divisor == 1) apb1TimerClkRate = apb1PeriphClkRate;
                else apb1TimerClkRate = apb1PeriphClkRate * 2;

                if (apb2Divisor == 1) apb2TimerClkRate = apb2PeriphClkRate;
                else apb2TimerClkRate = apb2PeriphClkRate * 2;
            }
            else
            {
                // When TIMPRE is 1, divisors of 1 or 2 give timers HCLK, and larger divisors
                // multiply the bus clock by 4. For example, 24 MHz with a divisor of 4 gives
                // 96 MHz, which equals HCLK.
                if (apb1Divisor <= 2) apb1TimerClkRate = hClkRate;
                else apb1TimerClkRate = apb1PeriphClkRate * 4;

                if (apb2Divisor <= 2) apb2TimerClkRate = hClkRate;
                else apb2TimerClkRate = apb2PeriphClkRate * 4;
            }

            // The AHB rate goes to the internal peripheral memory and to the DMA controllers and
            // GPIO ports.
            internalPeripherals.AhbClock = hClkRate;

            dma2.ClockRate = hClkRate;
            dma1.ClockRate = hClkRate;
            gpioH.ClockRate = hClkRate;
            gpioE.ClockRate = hClkRate;
            gpioD.ClockRate = hClkRate;
            gpioC.ClockRate = hClkRate;
            gpioB.ClockRate = hClkRate;
            gpioA.ClockRate = hClkRate;

            // On APB2, TIM1 and TIM9 to TIM11 take the timer rate, while SPI1, SPI4, SPI5, SYSCFG,
            // the ADC and USART1 and USART6 take the bus rate.
            spi5.ClockRate = apb2PeriphClkRate;
            timer11.ClockRate = apb2TimerClkRate;
            timer10.ClockRate = apb2TimerClkRate;
            timer9.ClockRate = apb2TimerClkRate;
            sysCfg.ClockRate = apb2PeriphClkRate;
            spi4.ClockRate = apb2PeriphClkRate;
            spi1.ClockRate = apb2PeriphClkRate;
            adc1.ClockRate = apb2PeriphClkRate;
            usart6.ClockRate = apb2PeriphClkRate;
            usart1.ClockRate = apb2PeriphClkRate;
            timer1.ClockRate = apb2TimerClkRate;

            // On APB1, TIM2 to TIM5 take the timer rate and the I2C, SPI2, SPI3 and USART2
            // instances take the bus rate.
            i2c3.ClockRate = apb1PeriphClkRate;
            i2c2.ClockRate = apb1PeriphClkRate;
            i2c1.ClockRate = apb1PeriphClkRate;
            usart2.ClockRate = apb1PeriphClkRate;
            spi3.ClockRate = apb1PeriphClkRate;
            spi2.ClockRate = apb1PeriphClkRate;
            timer5.ClockRate = apb1TimerClkRate;
            timer4.ClockRate = apb1TimerClkRate;
            timer3.ClockRate = apb1TimerClkRate;
            timer2.ClockRate = apb1TimerClkRate;
        }

        /// <summary>
        /// Forwards an externally driven pin level to the matching port; a GpioPort value not
        /// listed in the switch falls through and is ignored.
        /// </summary>
        public void SetGpioState(GpioPort gpio, int pin, bool high)
        {
            switch (gpio)
            {
                case GpioPort.GpioA: gpioA.SetPinState(pin, high); break;
                case GpioPort.GpioB: gpioB.SetPinState(pin, high); break;
                case GpioPort.GpioC: gpioC.SetPinState(pin, high); break;
                case GpioPort.GpioD: gpioD.SetPinState(pin, high); break;
                case GpioPort.GpioE: gpioE.SetPinState(pin, high); break;
                case GpioPort.GpioH: gpioH.SetPinState(pin, high); break;
            }
        }

        /// <summary>
        /// Works out which pin carries each listed signal from the GPIO mode and alternate-function
        /// registers. The mode of pin n is MODER bits 2n and 2n+1, where 2 means alternate function
        /// and 3 means analog; its function number is four bits of AFRL at 4n for pins 0 to 7 or of
        /// AFRH at 4(n-8) for pins 8 to 15, so PA9 reads MODER &gt;&gt; 18 and AFRH &gt;&gt; 4. The
        /// first matching candidate wins, and none leaves the signal Undefined.
        /// </summary>
        public void UpdatePeripheralPinMappings()
        {
            // USART1
            if (((gpioA.MODER >> 18) & 0x03) == 0x02 && ((gpioA.AFRH >> 4) & 0x0f) == 7) usart1.TxPin = new McuPin { Port = GpioPort.GpioA, Pin = 9 };
            else if (((gpioA.MODER >> 30) & 0x03) == 0x02 && ((gpioA.AFRH >> 28) & 0x0f) == 7) usart1.TxPin = new McuPin { Port = GpioPort.GpioA, Pin = 15 };
            else if (((gpioB.MODER >> 12) & 0x03) == 0x02 && ((gpioB.AFRL >> 24) & 0x0f) == 7) usart1.TxPin = new McuPin { Port = GpioPort.GpioB, Pin = 6 };
            else usart1.TxPin = McuPin.Undefined;

            // USART1 RX candidates are PA10, PB3 and PB7, all with function 7; PB7 is checked
            // again below with function 4 for I2C1, so the function number decides which
            // peripheral claims a shared pin.
            if (((gpioA.MODER >> 20) & 0x03) == 0x02 && ((gpioA.AFRH >> 8) & 0x0f) == 7) usart1.RxPin = new McuPin { Port = GpioPort.GpioA, Pin = 10 };
            else if (((gpioB.MODER >> 6) & 0x03) == 0x02 && ((gpioB.AFRL >> 12) & 0x0f) == 7) usart1.RxPin = new McuPin { Port = GpioPort.GpioB, Pin = 3 };
            else if (((gpioB.MODER >> 14) & 0x03) == 0x02 && ((gpioB.AFRL >> 28) & 0x0f) == 7) usart1.RxPin = new McuPin { Port = GpioPort.GpioB, Pin = 7 };
            else usart1.RxPin = McuPin.Undefined;

            // I2C1
            if (((gpioB.MODER >> 12) & 0x03) == 0x02 && ((gpioB.AFRL >> 24) & 0x0f) == 4) i2c1.SclPin = new McuPin { Port = GpioPort.GpioB, Pin = 6 };
            else if (((gpioB.MODER >> 16) & 0x03) == 0x02 && (gpioB.AFRH & 0x0f) == 4) i2c1.SclPin = new McuPin { Port = GpioPort.GpioB, Pin = 8 };
            else i2c1.SclPin = McuPin.Undefined;

            // I2C1 SDA tries PB7 before PB9, both with function 4.
            if (((gpioB.MODER >> 14) & 0x03) == 0x02 && ((gpioB.AFRL >> 28) & 0x0f) == 4) i2c1.SdaPin = new McuPin { Port = GpioPort.GpioB, Pin = 7 };
            else if (((gpioB.MODER >> 18) & 0x03) == 0x02 && ((gpioB.AFRH >> 4) & 0x0f) == 4) i2c1.SdaPin = new McuPin { Port = GpioPort.GpioB, Pin = 9 };
            else i2c1.SdaPin = McuPin.Undefined;

            // SPI1
            if (((gpioA.MODER >> 10) & 0x03) == 0x02 && ((gpioA.AFRL >> 20) & 0x0f) == 5) spi1.SckPin = new McuPin { Port = GpioPort.GpioA, Pin = 5 };
            else if (((gpioB.MODER >> 6) & 0x03) == 0x02 && ((gpioB.AFRL >> 12) & 0x0f) == 5) spi1.SckPin = new McuPin { Port = GpioPort.GpioB, Pin = 3 };
            else spi1.SckPin = McuPin.Undefined;

            // SPI1 MOSI is looked for on PA7 and then PB5 with function 5; PB5 is checked again
            // with function 6 for SPI3.
            if (((gpioA.MODER >> 14) & 0x03) == 0x02 && ((gpioA.AFRL >> 28) & 0x0f) == 5) spi1.MosiPin = new McuPin { Port = GpioPort.GpioA, Pin = 7 };
            else if (((gpioB.MODER >> 10) & 0x03) == 0x02 && ((gpioB.AFRL >> 20) & 0x0f) == 5) spi1.MosiPin = new McuPin { Port = GpioPort.GpioB, Pin = 5 };
            else spi1.MosiPin = McuPin.Undefined;

            // SPI1 MISO candidates are PA6 and PB4 with function 5.
            if (((gpioA.MODER >> 12) & 0x03) == 0x02 && ((gpioA.AFRL >> 24) & 0x0f) == 5) spi1.MisoPin = new McuPin { Port = GpioPort.GpioA, Pin = 6 };
            else if (((gpioB.MODER >> 8) & 0x03) == 0x02 && ((gpioB.AFRL >> 16) & 0x0f) == 5) spi1.MisoPin = new McuPin { Port = GpioPort.GpioB, Pin = 4 };
            else spi1.MisoPin = McuPin.Undefined;

            // SPI1 NSS uses PA4 or PA15 with function 5, while SPI3 NSS below tests the same two
            // pins with function 6.
            if (((gpioA.MODER >> 8) & 0x03) == 0x02 && ((gpioA.AFRL >> 16) & 0x0f) == 5) spi1.NssPin = new McuPin { Port = GpioPort.GpioA, Pin = 4 };
            else if (((gpioA.MODER >> 30) & 0x03) == 0x02 && ((gpioA.AFRH >> 28) & 0x0f) == 5) spi1.NssPin = new McuPin { Port = GpioPort.GpioA, Pin = 15 };
            else spi1.NssPin = McuPin.Undefined;

            // SPI3
            if (((gpioB.MODER >> 6) & 0x03) == 0x02 && ((gpioB.AFRL >> 12) & 0x0f) == 6) spi3.SckPin = new McuPin { Port = GpioPort.GpioB, Pin = 3 };
            else if (((gpioB.MODER >> 24) & 0x03) == 0x02 && ((gpioB.AFRH >> 16) & 0x0f) == 7) spi3.SckPin = new McuPin { Port = GpioPort.GpioB, Pin = 12 };
            else if (((gpioC.MODER >> 20) & 0x03) == 0x02 && ((gpioC.AFRH >> 8) & 0x0f) == 6) spi3.SckPin = new McuPin { Port = GpioPort.GpioC, Pin = 10 };
            else spi3.SckPin = McuPin.Undefined;

            // SPI3 MOSI candidates are PB5, PC12 and then PD6, each with the function number
            // written on its own line.
            if (((gpioB.MODER >> 10) & 0x03) == 0x02 && ((gpioB.AFRL >> 20) & 0x0f) == 6) spi3.MosiPin = new McuPin { Port = GpioPort.GpioB, Pin = 5 };
            else if (((gpioC.MODER >> 24) & 0x03) == 0x02 && ((gpioC.AFRH >> 16) & 0x0f) == 6) spi3.MosiPin = new McuPin { Port = GpioPort.GpioC, Pin = 12 };
            else if (((gpioD.MODER >> 12) & 0x03) == 0x02 && ((gpioD.AFRL >> 24) & 0x0f) == 5) spi3.MosiPin = new McuPin { Port = GpioPort.GpioD, Pin = 6 };
            else spi3.MosiPin = McuPin.Undefined;

            // Only SPI1 and SPI3 get an NSS pin assigned in this method.
            if (((gpioA.MODER >> 8) & 0x03) == 0x02 && ((gpioA.AFRL >> 16) & 0x0f) == 6) spi3.NssPin = new McuPin { Port = GpioPort.GpioA, Pin = 4 };
            else if (((gpioA.MODER >> 30) & 0x03) == 0x02 && ((gpioA.AFRH >> 28) & 0x0f) == 6) spi3.NssPin = new McuPin { Port = GpioPort.GpioA, Pin = 15 };
            else spi3.NssPin = McuPin.Undefined;

            // ADC1
            if (((gpioA.MODER >> 0) & 0x03) == 0x03) adc1.Pins[0] = new McuPin { Port = GpioPort.GpioA, Pin = 0 }; else adc1.Pins[0] = McuPin.Undefined;
            // ADC channels are mapped by analog mode alone, with no function number check:
            // channels 0 to 7 are PA0 to PA7, starting with channel 0 on the line above, and each
            // channel is reset to Undefined when its pin leaves analog mode.
            if (((gpioA.MODER >> 2) & 0x03) == 0x03) adc1.Pins[1] = new McuPin { Port = GpioPort.GpioA, Pin = 1 }; else adc1.Pins[1] = McuPin.Undefined;
            if (((gpioA.MODER >> 4) & 0x03) == 0x03) adc1.Pins[2] = new McuPin { Port = GpioPort.GpioA, Pin = 2 }; else adc1.Pins[2] = McuPin.Undefined;
            if (((gpioA.MODER >> 6) & 0x03) == 0x03) adc1.Pins[3] = new McuPin { Port = GpioPort.GpioA, Pin = 3 }; else adc1.Pins[3] = McuPin.Undefined;
            if (((gpioA.MODER >> 8) & 0x03) == 0x03) adc1.Pins[4] = new McuPin { Port = GpioPort.GpioA, Pin = 4 }; else adc1.Pins[4] = McuPin.Undefined;
            if (((gpioA.MODER >> 10) & 0x03) == 0x03) adc1.Pins[5] = new McuPin { Port = GpioPort.GpioA, Pin = 5 }; else adc1.Pins[5] = McuPin.Undefined;
            if (((gpioA.MODER >> 12) & 0x03) == 0x03) adc1.Pins[6] = new McuPin { Port = GpioPort.GpioA, Pin = 6 }; else adc1.Pins[6] = McuPin.Undefined;
            if (((gpioA.MODER >> 14) & 0x03) == 0x03) adc1.Pins[7] = new McuPin { Port = GpioPort.GpioA, Pin = 7 }; else adc1.Pins[7] = McuPin.Undefined;
            // Channels 8 and 9 come from PB0 and PB1.
            if (((gpioB.MODER >> 0) & 0x03) == 0x03) adc1.Pins[8] = new McuPin { Port = GpioPort.GpioB, Pin = 0 }; else adc1.Pins[8] = McuPin.Undefined;
            if (((gpioB.MODER >> 2) & 0x03) == 0x03) adc1.Pins[9] = new McuPin { Port = GpioPort.GpioB, Pin = 1 }; else adc1.Pins[9] = McuPin.Undefined;
            // Channels 10 to 15 come from PC0 to PC5, filling the last of the sixteen Pins entries
            // set here.
            if (((gpioC.MODER >> 0) & 0x03) == 0x03) adc1.Pins[10] = new McuPin { Port = GpioPort.GpioC, Pin = 0 }; else adc1.Pins[10] = McuPin.Undefined;
            if (((gpioC.MODER >> 2) & 0x03) == 0x03) adc1.Pins[11] = new McuPin { Port = GpioPort.GpioC, Pin = 1 }; else adc1.Pins[11] = McuPin.Undefined;
            if (((gpioC.MODER >> 4) & 0x03) == 0x03) adc1.Pins[12] = new McuPin { Port = GpioPort.GpioC, Pin = 2 }; else adc1.Pins[12] = McuPin.Undefined;
            if (((gpioC.MODER >> 6) & 0x03) == 0x03) adc1.Pins[13] = new McuPin { Port = GpioPort.GpioC, Pin = 3 }; else adc1.Pins[13] = McuPin.Undefined;
            if (((gpioC.MODER >> 8) & 0x03) == 0x03) adc1.Pins[14] = new McuPin { Port = GpioPort.GpioC, Pin = 4 }; else adc1.Pins[14] = McuPin.Undefined;
            if (((gpioC.MODER >> 10) & 0x03) == 0x03) adc1.Pins[15] = new McuPin { Port = GpioPort.GpioC, Pin = 5 }; else adc1.Pins[15] = McuPin.Undefined;
        }

        /// <summary>
        /// A handler added here is attached to all six ports, and removing it detaches it from all
        /// of them; adding the same handler twice subscribes it twice on each port.
        /// </summary>
        public event EventHandler<GpioEventArgs> GpioPinStateChanged
        {
            add
            {
                gpioA.GpioPinStateChanged += value;
                gpioB.GpioPinStateChanged += value;
                gpioC.GpioPinStateChanged += value;
                gpioD.GpioPinStateChanged += value;
                gpioE.GpioPinStateChanged += value;
                gpioH.GpioPinStateChanged += value;
            }
            remove
            {
                gpioA.GpioPinStateChanged -= value;
                gpioB.GpioPinStateChanged -= value;
                gpioC.GpioPinStateChanged -= value;
                gpioD.GpioPinStateChanged -= value;
                gpioE.GpioPinStateChanged -= value;
                gpioH.GpioPinStateChanged -= value;
            }
        }

        /// <summary>
        /// Fans the subscription out to USART1, USART2 and USART6, so one handler receives data
        /// from any of the three.
        /// </summary>
        public event EventHandler<UsartEventArgs> UsartDataTransmitted
        {
            add
            {
                usart1.DataTransmitted += value;
                usart2.DataTransmitted += value;
                usart6.DataTransmitted += value;
            }
            remove
            {
                usart1.DataTransmitted -= value;
                usart2.DataTransmitted -= value;
                usart6.DataTransmitted -= value;
            }
        }

        /// <summary>
        /// Only the single ADC instance raises this event.
        /// </summary>
        public event EventHandler<AdcEventArgs> SampleAnalogData
        {
            add
            {
                adc1.Sample += value;
            }
            remove
            {
                adc1.Sample -= value;
            }
        }

        /// <summary>
        /// Delivers a byte arriving on a given pin to the USART whose RxPin matches; a byte on a
        /// pin no USART claims is dropped. UpdatePeripheralPinMappings above assigns only
        /// usart1.RxPin.
        /// </summary>
        public void ReceiveUsartData(GpioPort port, int pin, UsartConfig usartCfg, byte b)
        {
            // Checked in the order USART1, USART2, USART6, so if two share a pin only the first
            // receives the byte.
            if (usart1.RxPin.Port == port && usart1.RxPin.Pin == pin) usart1.ReceiveData(usartCfg, b);
            else if (usart2.RxPin.Port == port && usart2.RxPin.Pin == pin) usart2.ReceiveData(usartCfg, b);
            else if (usart6.RxPin.Port == port && usart6.RxPin.Pin == pin) usart6.ReceiveData(usartCfg, b);
        }

        /// <summary>
        /// One handler subscribes to master transfers on all three I2C instances.
        /// </summary>
        public event EventHandler<I2cEventArgs> I2cMasterEvent
        {
            add
            {
                i2c1.MasterReadWrite += value;
                i2c2.MasterReadWrite += value;
                i2c3.MasterReadWrite += value;
            }
            remove
            {
                i2c1.MasterReadWrite -= value;
                i2c2.MasterReadWrite -= value;
                i2c3.MasterReadWrite -= value;
            }
        }

        /// <summary>
        /// One handler subscribes to master transfers on all five SPI instances.
        /// </summary>
        public event EventHandler<SpiEventArgs> SpiMasterTransmitReceive
        {
            add
            {
                spi1.MasterTransmitReceive += value;
                spi2.MasterTransmitReceive += value;
                spi3.MasterTransmitReceive += value;
                spi4.MasterTransmitReceive += value;
                spi5.MasterTransmitReceive += value;
            }
            remove
            {
                spi1.MasterTransmitReceive -= value;
                spi2.MasterTransmitReceive -= value;
                spi3.MasterTransmitReceive -= value;
                spi4.MasterTransmitReceive -= value;
                spi5.MasterTransmitReceive -= value;
            }
        }

        /// <summary>
        /// Restores the flash, RCC and PWR fields, resets every peripheral, then recomputes clock
        /// rates. The constructor calls it before the register blocks exist, which works because it
        /// touches only fields and peripheral instances.
        /// </summary>
        public void Reset()
        {
            exti.Reset();
            sysCfg.Reset();

            flash_acr = 0x00000000;
            flash_keyr = 0x00000000;
            flash_optkeyr = 0x00000000;
            flash_sr = 0x00000000;
            flash_cr = 0x80000000;
            flash_optcr = 0x00FFAAED;

            // The trim value is stored unshifted, so 0x80 appears as bit 7 of the CR register on
            // read.
            rcc_cr_hsitrim = 0x80;
            rcc_cr_hsion = 0x01;
            rcc_cr_hseon = 0x00;
            rcc_cr_hsebyp = 0x00;
            rcc_cr_csson = 0x00;
            rcc_cr_pllon = 0x00;
            rcc_cr_plli2son = 0x00;
            // These PLL fields give 96000000 Hz if the PLL is later chosen as system clock without
            // rewriting them, as traced in SetClockRates.
            rcc_pllcfgr_pllq = 0x04;
            rcc_pllcfgr_pllsrc = 0x00;
            rcc_pllcfgr_pllp = 0x00;
            rcc_pllcfgr_plln = 0xc0;
            rcc_pllcfgr_pllm = 0x10;
            rcc_cfgr_mco2 = 0x00;
            rcc_cfgr_mco2pre = 0x00;
            rcc_cfgr_mco1pre = 0x00;
            rcc_cfgr_i2ssrc = 0x00;
            rcc_cfgr_mco1 = 0x00;
            rcc_cfgr_rtcpre = 0x00;
            rcc_cfgr_ppre2 = 0x00;
            rcc_cfgr_ppre1 = 0x00;
            rcc_cfgr_hpre = 0x00;
            // SW 0 selects HSI and all prescalers are 0, so after Reset every bus and timer rate
            // is 16000000 Hz.
            rcc_cfgr_sw = 0x00;
            rcc_cir = 0x00000000;
            rcc_ahb1lpenr = 0x0061900F;
            rcc_ahb2lpenr = 0x00000080;
            rcc_apb1lpenr = 0x10E2C80F;
            rcc_apb2lpenr = 0x00077930;
            rcc_bdcr = 0x00000000;
            rcc_csr_lsion = 0x00000000;
            rcc_sscgr = 0x00000000;
            rcc_plli2scfgr = 0x24003000;
            // TIMPRE is cleared here, and the SetClockRates call below applies it along with the
            // other restored fields.
            rcc_dckcfgr_timpre = 0x00000000;

            pwr_cr = 0x00008000;
            pwr_csr = 0x00000000;

            // Resets every peripheral instance; their ClockEnabled flags are what the RCC enable
            // registers read back.
            timer2.Reset();
            timer3.Reset();
            timer4.Reset();
            timer5.Reset();
            spi2.Reset();
            spi3.Reset();
            usart2.Reset();
            i2c1.Reset();
            i2c2.Reset();
            i2c3.Reset();
            timer1.Reset();
            usart1.Reset();
            usart6.Reset();
            adc1.Reset();
            spi1.Reset();
            spi4.Reset();
            sysCfg.Reset();
            exti.Reset();
            timer9.Reset();
            timer10.Reset();
            timer11.Reset();
            spi5.Reset();
            gpioA.Reset();
            gpioB.Reset();
            gpioC.Reset();
            gpioD.Reset();
            gpioE.Reset();
            gpioH.Reset();
            dma1.Reset();
            dma2.Reset();

            // Runs after the peripheral resets, so the rates the peripherals hold afterward come
            // from the restored RCC fields.
            SetClockRates();
        }

        /// <summary>
        /// Pauses only the two DMA controllers and the ADC; the other peripherals get no call here.
        /// </summary>
        public void Suspend()
        {
            dma1.Suspend();
            dma2.Suspend();
            adc1.Suspend();
        }

        /// <summary>
        /// Restarts the same three instances that Suspend pauses, in the same order.
        /// </summary>
        public void Run()
        {
            dma1.Run();
            dma2.Run();
            adc1.Run();
        }
    }
}
