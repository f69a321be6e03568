using System;
using System.Timers;

namespace Emulator
{
    /// <summary>
    /// The core's own peripherals in the region from 0xE0000000: SysTick, the NVIC, the system
    /// control block, DEMCR and the STM32's DBGMCU. An address none of them holds throws
    /// InvalidMemoryAccessException.
    /// </summary>
    public class InternalPeripheralMemory : MemoryMappedRegisterBlocks
    {
        private Stm32Cpu cpu;

        private uint syst_csr;
        private uint syst_countflag;
        private uint syst_rvr;
        /// <summary>
        /// Raises Elapsed on a thread-pool thread once per SysTick period, as the general purpose
        /// timers do.
        /// </summary>
        private Timer sysTick = new Timer();
        private DateTime sysTickStart;
        private int ahbClock;

        private uint[] iser = new uint[8];
        private uint[] ispr = new uint[8];
        /// <summary>
        /// One priority byte per IRQ; the STM32 implements only the upper four bits.
        /// </summary>
        private byte[] ipr = new byte[240];

        private uint aircr;
        private uint scr;
        private uint ccr;
        private uint shcsr;
        private uint cfsr;
        private uint hfsr;
        private uint cpacr;

        public uint VTOR { get; private set; }
        public uint SHPR1 { get; private set; }
        public uint SHPR2 { get; private set; }
        public uint SHPR3 { get; private set; }
        public uint DEMCR { get; set; }
        public uint DBGMCU_CR { get; set; }

        /// <summary>
        /// HCLK; SysTick counts at this rate, or at an eighth of it when CLKSOURCE is 0.
        /// </summary>
        public int AhbClock
        {
            get { return ahbClock; }
            set
            {
                ahbClock = value;
                SetSysTick();
            }
        }

        public InternalPeripheralMemory(Stm32Cpu cpu)
        {
            this.cpu = cpu;
            sysTick.Elapsed += SysTick_Elapsed;
            Reset();

            SetRegBlocks(new IMemory[]
            {
                new MemoryMappedRegisterBlock(0xE000E010, new MemoryMappedRegister[]
                {
                    // SYST_CSR
                    new MemoryMappedRegister
                    {
                        // COUNTFLAG (bit 16) clears when it is read.
                        GetFunc = () => { uint val = syst_csr | (syst_countflag << 16); syst_countflag = 0; return val; },
                        SetFunc = val => { syst_csr = val & 0x7; SetSysTick(); }
                    },
                    // SYST_RVR
                    new MemoryMappedRegister
                    {
                        // The reload value takes effect at the next wrap.
                        GetFunc = () => syst_rvr,
                        SetFunc = val => { syst_rvr = val & 0x00ffffff; }
                    },
                    // SYST_CVR
                    new MemoryMappedRegister
                    {
                        GetFunc = () => SysTickValue(),
                        SetFunc = val => { syst_countflag = 0; SetSysTick(); }
                    },
                    // SYST_CALIB
                    new MemoryMappedRegister
                    {
                        // No calibration value is given (TENMS 0).
                        GetFunc = () => 0,
                        SetFunc = val => { }
                    },
                }),
                // NVIC_ISER0..7
                new MemoryMappedRegisterBlock(0xE000E100, Regs(8, i => () => iser[i], i => val => { iser[i] |= val; })),
                // NVIC_ICER0..7
                new MemoryMappedRegisterBlock(0xE000E180, Regs(8, i => () => iser[i], i => val => { iser[i] &= ~val; })),
                // NVIC_ISPR0..7
                new MemoryMappedRegisterBlock(0xE000E200, Regs(8, i => () => ispr[i], i => val =>
                {
                    // Setting a pending bit raises that interrupt.
                    for (int bit = 0; bit < 32; bit++)
                        if (((val >> bit) & 1) == 1)
                            cpu.Interrupt(i * 32 + bit);
                })),
                // NVIC_ICPR0..7
                new MemoryMappedRegisterBlock(0xE000E280, Regs(8, i => () => ispr[i], i => val => { ispr[i] &= ~val; })),
                // NVIC_IABR0..7: the core does not report active interrupts, so these read 0.
                new MemoryMappedRegisterBlock(0xE000E300, Regs(8, i => () => 0, i => val => { })),
                // NVIC_IPR0..59, four priority bytes each
                new MemoryMappedRegisterBlock(0xE000E400, Regs(60, i => () => BitConverter.ToUInt32(ipr, i * 4),
                    i => val => { Array.Copy(BitConverter.GetBytes(val & 0xf0f0f0f0), 0, ipr, i * 4, 4); })),
                new MemoryMappedRegisterBlock(0xE000ED00, new MemoryMappedRegister[]
                {
                    // CPUID: Cortex-M4 r0p1
                    new MemoryMappedRegister { GetFunc = () => 0x410FC241, SetFunc = val => { } },
                    // ICSR
                    new MemoryMappedRegister
                    {
                        GetFunc = () => 0,
                        SetFunc = val =>
                        {
                            // PENDSVSET (bit 28) pends PendSV and PENDSTSET (bit 26) SysTick.
                            if ((val & (1u << 28)) != 0) cpu.QueueException(14);
                            if ((val & (1u << 26)) != 0) cpu.QueueException(15);
                        }
                    },
                    // VTOR
                    new MemoryMappedRegister { GetFunc = () => VTOR, SetFunc = val => { VTOR = val & 0xffffff80; } },
                    // AIRCR
                    new MemoryMappedRegister
                    {
                        // Reads back VECTKEYSTAT; a write needs VECTKEY 0x05FA and keeps only
                        // PRIGROUP.
                        GetFunc = () => 0xFA050000 | aircr,
                        SetFunc = val => { if ((val >> 16) == 0x05FA) aircr = val & 0x700; }
                    },
                    // SCR
                    new MemoryMappedRegister { GetFunc = () => scr, SetFunc = val => { scr = val & 0x16; } },
                    // CCR
                    new MemoryMappedRegister { GetFunc = () => ccr, SetFunc = val => { ccr = val & 0x31b; } },
                    // SHPR1
                    new MemoryMappedRegister { GetFunc = () => SHPR1, SetFunc = val => { SHPR1 = val & 0x00f0f0f0; } },
                    // SHPR2
                    new MemoryMappedRegister { GetFunc = () => SHPR2, SetFunc = val => { SHPR2 = val & 0xf0000000; } },
                    // SHPR3
                    new MemoryMappedRegister { GetFunc = () => SHPR3, SetFunc = val => { SHPR3 = val & 0xf0f00000; } },
                    // SHCSR
                    new MemoryMappedRegister { GetFunc = () => shcsr, SetFunc = val => { shcsr = val; } },
                    // CFSR: fault flags clear by writing 1
                    new MemoryMappedRegister { GetFunc = () => cfsr, SetFunc = val => { cfsr &= ~val; } },
                    // HFSR: likewise
                    new MemoryMappedRegister { GetFunc = () => hfsr, SetFunc = val => { hfsr &= ~val; } },
                }),
                // CPACR
                new MemoryMappedRegisterBlock(0xE000ED88, new MemoryMappedRegister[]
                {
                    new MemoryMappedRegister { GetFunc = () => cpacr, SetFunc = val => { cpacr = val & 0x00f00000; } },
                }),
                // DEMCR
                new MemoryMappedRegisterBlock(0xE000EDFC, new MemoryMappedRegister[]
                {
                    new MemoryMappedRegister { GetFunc = () => DEMCR, SetFunc = val => { DEMCR = val; } },
                }),
                new MemoryMappedRegisterBlock(0xE0042000, new MemoryMappedRegister[]
                {
                    // DBGMCU_IDCODE: STM32F411, revision A
                    new MemoryMappedRegister { GetFunc = () => 0x10006431, SetFunc = val => { } },
                    // DBGMCU_CR
                    new MemoryMappedRegister { GetFunc = () => DBGMCU_CR, SetFunc = val => { DBGMCU_CR = val; } },
                }),
            });
        }

        /// <summary>
        /// Builds count registers whose functions are made for each register index.
        /// </summary>
        private static MemoryMappedRegister[] Regs(int count, Func<int, GetRegVal> get, Func<int, SetRegVal> set)
        {
            MemoryMappedRegister[] regs = new MemoryMappedRegister[count];
            for (int i = 0; i < count; i++)
                regs[i] = new MemoryMappedRegister { GetFunc = get(i), SetFunc = set(i) };
            return regs;
        }

        /// <summary>
        /// Puts the core peripherals back to their reset values. DEMCR and DBGMCU_CR belong to the
        /// debug domain, which a system reset leaves alone.
        /// </summary>
        public void Reset()
        {
            syst_csr = 0;
            syst_countflag = 0;
            syst_rvr = 0;
            Array.Clear(iser, 0, iser.Length);
            Array.Clear(ispr, 0, ispr.Length);
            Array.Clear(ipr, 0, ipr.Length);
            VTOR = 0;
            aircr = 0;
            scr = 0;
            ccr = 0x200;
            SHPR1 = 0;
            SHPR2 = 0;
            SHPR3 = 0;
            shcsr = 0;
            cfsr = 0;
            hfsr = 0;
            cpacr = 0;
            SetSysTick();
        }

        public void SetIntPending(int irq)
        {
            ispr[irq >> 5] |= 1u << (irq & 31);
        }

        /// <summary>
        /// The priority of an IRQ, 0 (most urgent) to 15.
        /// </summary>
        public int GetIntPriority(int irq)
        {
            return ipr[irq] >> 4;
        }

        private int SysTickRate
        {
            get { return (syst_csr & 0x4) != 0 ? ahbClock : ahbClock / 8; }
        }

        /// <summary>
        /// Starts SysTick while the CPU runs and the counter is enabled (CSR bit 0) with a reload
        /// value, and stops it otherwise. Each start begins a whole period.
        /// </summary>
        public void SetSysTick()
        {
            lock (sysTick)
            {
                sysTick.Stop();
                if (!cpu.IsRunning || (syst_csr & 1) == 0 || syst_rvr == 0 || SysTickRate == 0)
                    return;
                sysTick.Interval = (syst_rvr + 1) * 1000.0 / SysTickRate;
                sysTickStart = DateTime.Now;
                sysTick.Start();
            }
        }

        /// <summary>
        /// While it runs the counter value is worked out from the time since the last wrap; it
        /// counts down from the reload value. A stopped counter reads 0, as after a write to
        /// CVR.
        /// </summary>
        private uint SysTickValue()
        {
            if (!sysTick.Enabled)
                return 0;
            double ticks = (DateTime.Now - sysTickStart).TotalSeconds * SysTickRate;
            return ticks >= syst_rvr ? 0 : syst_rvr - (uint)ticks;
        }

        private void SysTick_Elapsed(object sender, ElapsedEventArgs e)
        {
            sysTickStart = DateTime.Now;
            syst_countflag = 1;
            // TICKINT (CSR bit 1) raises the SysTick exception.
            if ((syst_csr & 0x2) != 0)
                cpu.QueueException(15);
        }
    }
}
