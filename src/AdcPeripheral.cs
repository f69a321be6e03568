/*
 * Emulates an ADC as a register block whose conversions run on a background thread started by the
 * constructor. Register writes from the emulated program land in fields through the register
 * lambdas. The worker thread polls those fields on each pass to decide whether to convert. Each
 * conversion raises Sample so a listener supplies the value, which becomes the data register while
 * status and DMA request flags are set. Reset, Run, Suspend and Kill steer the worker through
 * flags it polls, and reading the data register clears the end-of-conversion and DMA flags.
 */
using System;
using System.Threading;

namespace Emulator
{
    /// <summary>
    /// Conversion settings derived by UpdateConfig from cr1 and cr2 and passed by value into each
    /// sample event for the listener.
    /// </summary>
    public struct AdcConfig
    {
        public bool AlignLeft { get; set; }
        public int ResolutionBits { get; set; }
        
    }

    public class AdcPeripheral : ClockEnabledPeripheral
    {
        private Stm32Cpu cpu;
        private int[] intvecs;

        /// <summary>
        /// Flags shared between the caller's thread and the worker: shutdown ends the worker loop,
        /// reset asks the worker to clear the registers and is cleared by it when done, running
        /// gates conversions, and dmareq is raised by conversions and dropped by reading the data
        /// register.
        /// </summary>
        private bool shutdown;
        private bool reset;
        private bool running;
        private bool dmareq;

        private Thread adcThread;

        /// <summary>
        /// Status bits kept apart and assembled by the ADC_SR getter, with sr_strt at bit 4 and
        /// sr_eoc at bit 1.
        /// </summary>
        private uint sr_strt;
        private uint sr_eoc;
        private uint cr1;
        private uint cr2;
        private uint smpr1;
        private uint smpr2;
        private uint jofr1;
        private uint jofr2;
        private uint jofr3;
        private uint jofr4;
        private uint htr;
        private uint ltr;
        private uint sqr1;
        private uint sqr2;
        private uint sqr3;
        private uint jsqr;
        private uint jdr1;
        private uint jdr2;
        private uint jdr3;
        private uint jdr4;
        private uint dr;

        /// <summary>
        /// Lives at StartAddr + 0x304 and is served by the HasAddress, MemReadWord and MemWrite
        /// overrides rather than by the register array.
        /// </summary>
        private uint ccr;

        AdcConfig config;
        /// <summary>
        /// Indexed by channel number from the sequence registers; channels 16 and above get
        /// McuPin.Undefined instead.
        /// </summary>
        McuPin[] pins = new McuPin[16];

        public AdcPeripheral(uint startaddr)
            : base(startaddr)
        {
            SetRegs(new MemoryMappedRegister[]{
                // ADC_SR
                new MemoryMappedRegister {
                    // Writing 0 to bit 4 or bit 1 clears that flag, while writing 1 leaves it as
                    // it is, so writing 0x10 clears only the end-of-conversion flag.
                    GetFunc = () => (sr_strt << 4) + (sr_eoc << 1),
                    SetFunc = (val) => { if ((val & 0x10) == 0) sr_strt = 0; if ((val & 2) == 0) sr_eoc = 0; }
                },

                // ADC_CR1
                new MemoryMappedRegister {
                    GetFunc = () => cr1,
                    SetFunc = (val) => { cr1 = val; UpdateConfig(); }
                },

                // ADC_CR2
                new MemoryMappedRegister {
                    GetFunc = () => cr2,
                    SetFunc = (val) => { cr2 = val; UpdateConfig(); }
                },
                
                // ADC_SMPR1
                new MemoryMappedRegister {
                    GetFunc = () => smpr1,
                    SetFunc = (val) => { smpr1 = val; }
                },

                // ADC_SMPR2
                new MemoryMappedRegister {
                    GetFunc = () => smpr2,
                    SetFunc = (val) => { smpr2 = val; }
                },

                // ADC_JOFR1
                new MemoryMappedRegister {
                    GetFunc = () => jofr1,
                    SetFunc = (val) => { jofr1 = val; }
                },

                // ADC_JOFR2
                new MemoryMappedRegister {
                    GetFunc = () => jofr2,
                    SetFunc = (val) => { jofr2 = val; }
                },
                
                // ADC_JOFR3
                new MemoryMappedRegister {
                    GetFunc = () => jofr3,
                    SetFunc = (val) => { jofr3 = val; }
                },

                // ADC_JOFR4
                new MemoryMappedRegister {
                    GetFunc = () => jofr4,
                    SetFunc = (val) => { jofr4 = val; }
                },

                // ADC_HTR
                new MemoryMappedRegister {
                    GetFunc = () => htr,
                    SetFunc = (val) => { htr = val; }
                },

                // ADC_LTR
                new MemoryMappedRegister {
                    GetFunc = () => ltr,
                    SetFunc = (val) => { ltr = val; }
                },
                
                // ADC_SQR1
                new MemoryMappedRegister {
                    GetFunc = () => sqr1,
                    SetFunc = (val) => { sqr1 = val; }
                },

                // ADC_SQR2
                new MemoryMappedRegister {
                    GetFunc = () => sqr2,
                    SetFunc = (val) => { sqr2 = val; }
                },

                // ADC_SQR3
                new MemoryMappedRegister {
                    GetFunc = () => sqr3,
                    SetFunc = (val) => { sqr3 = val; }
                },

                // ADC_JSQR
                new MemoryMappedRegister {
                    GetFunc = () => jsqr,
                    SetFunc = (val) => { jsqr = val; }
                },

                // ADC_JDR1
                new MemoryMappedRegister {
                    GetFunc = () => jdr1,
                    SetFunc = (val) => { }
                },
                 // ADC_JDR2
                new MemoryMappedRegister {
                    GetFunc = () => jdr2,
                    SetFunc = (val) => { }
                },
                
                 // ADC_JDR3
                new MemoryMappedRegister {
                    GetFunc = () => jdr3,
                    SetFunc = (val) => { }
                },

                // ADC_JDR4
                new MemoryMappedRegister {
                    GetFunc = () => jdr4,
                    SetFunc = (val) => { }
                },

                // ADC_DR
                new MemoryMappedRegister {
                    // Reading the data clears the end-of-conversion flag.
                    GetFunc = () => { dmareq = false; sr_eoc = 0; return dr; },
                    SetFunc = (val) => { /* do nothing */ }
                },
                
            });
            // adcThread is still null here, so Reset returns at once and leaves reset set; the
            // worker then clears the registers on its first pass.
            this.Reset();
            // Conversions stay off until Run is called, even with the clock enabled and cr2 bit 0
            // set.
            this.running = false;
            adcThread = new Thread(AdcFunc);
            adcThread.Priority = ThreadPriority.Lowest;
            adcThread.Start();
        }

        /// <summary>
        /// Raised on the worker thread for each conversion; the value read back from the event's
        /// Data after the handlers return becomes the data register.
        /// </summary>
        public event EventHandler<AdcEventArgs> Sample;

        public McuPin[] Pins { get { return pins; } }

        public override bool HasAddress(uint address)
        {
            // The 0x304 offset is matched before the base block so that ccr is answered here
            // rather than by the register array.
            if (address == (this.StartAddr + 0x304))
                return true;
            return base.HasAddress(address);
        }

        public override uint MemReadWord(uint address)
        {
            if (address == this.StartAddr + 0x304)
                return ccr;
            return base.MemReadWord(address);
        }

        public override void MemWrite(uint address, uint val)
        {
            if (address == this.StartAddr + 0x304)
                ccr = val;
            else
                base.MemWrite(address, val);
        }

        /// <summary>
        /// Register clearing happens on the worker thread; once it runs, Reset waits for it, so
        /// registers written right after are not cleared.
        /// </summary>
        public void Reset()
        {
            // Clearing the clock enable stops conversions until the clock is enabled again; the
            // wait also ends if the worker has stopped or Kill was called, so Reset does not block
            // on a dead thread.
            this.ClockEnabled = false;
            reset = true;
            while (reset && adcThread != null && adcThread.IsAlive && !shutdown)
                Thread.Sleep(1);
        }
        public void Kill()
        {
            // The worker checks this at the top of each pass, so it exits only after any
            // conversion sequence in progress finishes.
            shutdown = true;
        }

        public void Suspend()
        {
            running = false;
        }

        public void Run()
        {
            running = true;
        }

        /// <summary>
        /// Stays true from a conversion with cr2 bit 8 set until the data register is read or the
        /// registers are reset.
        /// </summary>
        public bool DmaReq()
        {
            return dmareq;
        }

        void UpdateConfig()
        {
            // cr1 bits 24-25 pick the resolution; for example cr1 = 0x02000000 gives field 2 and 8
            // bits.
            switch ((cr1 >> 24) & 3)
            {
                case 0: config.ResolutionBits = 12; break;
                case 1: config.ResolutionBits = 10; break;
                case 2: config.ResolutionBits = 8; break;
                case 3: config.ResolutionBits = 6; break;
                default: config.ResolutionBits = 12; break;
            }

            // cr2 bit 11 set selects left alignment.
            config.AlignLeft = ((cr2 >> 11) & 1) == 1;
        }

        void AdcFunc()
        {
            while (!shutdown)
            {
                if (reset)
                {
                    // Cleared here, on the worker, rather than in Reset, so a reset takes effect
                    // only between passes and never inside a conversion sequence; htr alone resets
                    // to 0xFFF.
                    sr_strt = 0u;
                    sr_eoc = 0u;
                    cr1 = 0u;
                    cr2 = 0u;
                    smpr1 = 0u;
                    smpr2 = 0u;
                    jofr1 = 0u;
                    jofr2 = 0u;
                    jofr3 = 0u;
                    jofr4 = 0u;
                    htr = 0xFFFu;
                    ltr = 0u;
                    sqr1 = 0u;
                    sqr2 = 0u;
                    sqr3 = 0u;
                    jsqr = 0u;
                    jdr1 = 0u;
                    jdr2 = 0u;
                    jdr3 = 0u;
                    jdr4 = 0u;
                    dr = 0u;
                    ccr = 0u;
                    UpdateConfig();

                    dmareq = false;

                    // Cleared last, after every register is zeroed, which releases the wait in
                    // Reset.
                    reset = false;
                }
                // Idles while the clock is off, the ADC is suspended, or cr2 bit 0 is clear.
                if (!ClockEnabled || !running || (cr2 & 1) == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                // A conversion begins when cr2 bit 1 (continuous) or bit 30 (software start) is
                // set. The start bit clears as the conversion starts, so it converts once.
                if ((cr2 & 2) == 2 || ((cr2 >> 30) & 1) == 1)
                {
                    cr2 &= ~0x40000000u;
                    // Single conversion or Software start
                    int seqlength = 1;
                    // In scan mode (cr1 bit 8) the length comes from sqr1 bits 20-23, which hold
                    // the count less one.
                    if ((cr1 & 0x00000100) == 0x00000100)
                        seqlength = (((int)sqr1 >> 20) & 0xf) + 1;

                    // Slot i takes five bits: slots 0-5 from sqr3, 6-11 from sqr2, 12-15 from
                    // sqr1; with sqr3 = 0xC43 the first three slots give channels 3, 2 and 3.
                    for (int i = 0; i < seqlength; i++)
                    {
                        sr_strt = 1;
                        // The 1 ms sleep is the time each conversion takes, with sr_strt already
                        // set.
                        Thread.Sleep(1);
                        int chan = 0;
                        switch (i)
                        {
                            case 0: chan = (int)(sqr3 >> 0) & 0x1f; break;
                            case 1: chan = (int)(sqr3 >> 5) & 0x1f; break;
                            case 2: chan = (int)(sqr3 >> 10) & 0x1f; break;
                            case 3: chan = (int)(sqr3 >> 15) & 0x1f; break;
                            case 4: chan = (int)(sqr3 >> 20) & 0x1f; break;
                            case 5: chan = (int)(sqr3 >> 25) & 0x1f; break;
                            case 6: chan = (int)(sqr2 >> 0) & 0x1f; break;
                            case 7: chan = (int)(sqr2 >> 5) & 0x1f; break;
                            case 8: chan = (int)(sqr2 >> 10) & 0x1f; break;
                            case 9: chan = (int)(sqr2 >> 15) & 0x1f; break;
                            case 10: chan = (int)(sqr2 >> 20) & 0x1f; break;
                            case 11: chan = (int)(sqr2 >> 25) & 0x1f; break;
                            case 12: chan = (int)(sqr1 >> 0) & 0x1f; break;
                            case 13: chan = (int)(sqr1 >> 5) & 0x1f; break;
                            case 14: chan = (int)(sqr1 >> 10) & 0x1f; break;
                            case 15: chan = (int)(sqr1 >> 15) & 0x1f; break;
                        }
                        // Channels 16 to 18 are internal and have no pin.
                        AdcEventArgs evt = new AdcEventArgs(chan < pins.Length ? pins[chan] : McuPin.Undefined, config);
                        if (Sample != null)
                            Sample(this, evt);
                        // dr takes evt.Data as it is; no alignment or masking is applied here.
                        dr = evt.Data;
                        // With cr2 bit 10 set the end-of-conversion flag rises after each
                        // conversion; otherwise it rises once after the whole sequence.
                        if (((cr2 >> 10) & 1) == 1)
                            sr_eoc = 1;
                        if ((cr2 & 0x100) == 0x100)
                            dmareq = true;
                    }
                    if (((cr2 >> 10) & 1) == 0)
                        sr_eoc = 1;
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }
    }
}
