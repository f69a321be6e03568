/*
 * Emulates a general-purpose timer by mapping its registers onto fields and running a one-shot
 * System.Timers.Timer for each counting period. Writes to CR1, CR2 or SMCR, and changes to the
 * clock enable or clock rate, all go through SetTimer. SetTimer stops the host timer or restarts
 * it with an interval of (ARR+1) ticks at ClockRate/(PSC+1). When a period ends, Timer_Elapsed
 * sets the update flag and interrupts the CPU if bit 0 of DIER is set. It then flips the direction
 * in center-aligned mode and calls SetTimer again to start the next period. While the timer runs,
 * CNT reads are worked out from the time elapsed since the period started rather than stored.
 */
using System;
using System.Timers;

namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the GP Type 1 timer peripherals (TIM2 to TIM5)
    /// </summary>
    public class GpType1TimerPeripheral : TimerPeripheral
    {

        /// <summary>
        /// CR1, CR2 and SMCR are kept as separate bit fields, which the register lambdas below pack
        /// on read and split on write; the other registers are stored whole.
        /// </summary>
        private uint cr1_ckd;
        private uint cr1_arpe;
        private uint cr1_cms;
        private uint cr1_dir;
        private uint cr1_opm;
        private uint cr1_urs;
        private uint cr1_udis;
        private uint cr1_cen;
        private uint cr2_ti1s;
        private uint cr2_mms;
        private uint cr2_ccds;
        private uint smcr_etp;
        private uint smcr_ece;
        private uint smcr_etps;
        private uint smcr_etf;
        private uint smcr_msm;
        private uint smcr_ts;
        private uint smcr_sms;
        private uint dier;
        /// <summary>
        /// Only the update-interrupt flag of SR is modelled; Timer_Elapsed sets it and a write of 0
        /// to bit 0 clears it.
        /// </summary>
        private uint sr_uif;
        private uint ccmr1;
        private uint ccmr2;
        private uint ccer;
        private uint cnt;
        private uint psc;
        private uint arr;
        private uint ccr1;
        private uint ccr2;
        private uint ccr3;
        private uint ccr4;
        private uint dcr;
        private uint dmar;
        private uint or;

        /// <summary>
        /// AutoReset is turned off in SetTimer, so each Start covers a single period and
        /// Timer_Elapsed re-arms it; Elapsed is raised on a thread-pool thread.
        /// </summary>
        Timer timer = new Timer();
        /// <summary>
        /// Direction of the current period: true counts up from 0, false counts down from ARR.
        /// </summary>
        bool up;
        /// <summary>
        /// Start of the current period, the reference the CNT getter measures elapsed time from.
        /// </summary>
        DateTime timeStart;
        Stm32Cpu cpu;
        int intvec;

        /// <summary>
        /// The Elapsed handler must be attached before any register write can start the timer.
        /// </summary>
        public GpType1TimerPeripheral(uint startaddr, Stm32Cpu cpu, int intvec) : base(startaddr)
        {
            this.cpu = cpu;
            this.intvec = intvec;
            timer.Elapsed += Timer_Elapsed;

            // Entries are listed in register order; EGR, RCR and BDTR are placeholders that read 0
            // and ignore writes.
            SetRegs(new MemoryMappedRegister[]
                {
                        new MemoryMappedRegister() //CR1
                        {
                            // For example, CEN=1 and DIR=1 read back as 0x11.
                            GetFunc = () => (cr1_cen | (cr1_udis << 1) | (cr1_urs << 2) | (cr1_opm << 3) | (cr1_dir << 4) |
                                             (cr1_cms << 5) | (cr1_arpe << 7) | (cr1_ckd << 8)),
                            SetFunc = (val) =>
                                            {
                                                // Each field is masked to its width, so bits outside
                                                // the listed fields of a written value are dropped
                                                // and read back as 0.
                                                cr1_cen = val & 0x1;
                                                cr1_udis = (val>>1) & 0x1;
                                                cr1_urs = (val>>2) & 0x1;
                                                cr1_opm = (val>>3) & 0x1;
                                                cr1_dir = (val>>4) & 0x1;
                                                cr1_cms = (val>>5) & 0x3;
                                                cr1_arpe = (val>>7) & 0x1;
                                                cr1_ckd = (val>>8) & 0x3;
                                                // SetTimer resets the count and start time, so
                                                // writing CR1 with CEN set restarts a running period
                                                // from its beginning.
                                                SetTimer();
                                            }

                        },
                        new MemoryMappedRegister() //CR2
                        {
                            GetFunc = () => (cr2_ti1s << 7 | cr2_mms << 4 | cr2_ccds << 3),
                            SetFunc = (val) =>
                                            {
                                                // As with CR1, this write re-runs SetTimer and so
                                                // restarts a running period.
                                                cr2_ti1s = (val >> 7) & 0x1;
                                                cr2_mms = (val >> 4) & 0x7;
                                                cr2_ccds = (val >> 3) & 0x1;
                                                SetTimer();
                                            }
                        },
                        new MemoryMappedRegister() //SMCR
                        {
                            GetFunc = () => (smcr_etp << 15 | smcr_ece << 14 | smcr_etps << 12 | smcr_etf << 8 | smcr_msm << 7 | smcr_ts << 4 | smcr_sms),
                            SetFunc = (val) =>
                                            {
                                                smcr_etp = (val>>15) & 0x1;
                                                smcr_ece = (val>>14) & 0x1;
                                                smcr_etps = (val>>12) & 0x3;
                                                smcr_etf = (val>>8) & 0xF;
                                                smcr_msm = (val>>7) & 0x3;
                                                smcr_ts = (val>>4) & 0x7;
                                                smcr_sms = val & 0x7;
                                                // An SMCR write also re-runs SetTimer, restarting a
                                                // running period.
                                                SetTimer();
                                            }
                        },
                        new MemoryMappedRegister() //DIER
                        {
                            GetFunc = () => dier,
                            SetFunc = (val) => {
                                                    // Only bit 0, the update-interrupt enable, is acted
                                                    // on in Timer_Elapsed; the other bits are stored and
                                                    // read back only.
                                                    dier = val;
                                               }
                        },
                        new MemoryMappedRegister() //SR
                        {
                            GetFunc = () => sr_uif,
                            SetFunc = (val) =>
                                                {
                                                    // A written 0 in bit 0 clears the flag and a 1
                                                    // leaves it unchanged, so software can clear UIF but
                                                    // never set it; for example, writing 0xFFFFFFFE
                                                    // clears it.
                                                    if ((val & 0x1)==0)
                                                        sr_uif = 0;
                                                }
                        },
                        new MemoryMappedRegister() //EGR
                        {
                            GetFunc = () => 0,
                            SetFunc = (val) =>
                                                {
                                                }
                        },
                        new MemoryMappedRegister() //CCMR1
                        {
                            GetFunc = () => ccmr1,
                            SetFunc = (val) =>
                                                {
                                                    // Capture/compare mode, enable and compare registers
                                                    // are stored and read back only; no compare events
                                                    // are generated from them here.
                                                    ccmr1 = val;
                                                }
                        },
                        new MemoryMappedRegister() //CCMR2
                        {
                            GetFunc = () => ccmr2,
                            SetFunc = (val) =>
                                                {
                                                    ccmr2 = val;
                                                }
                        },
                        new MemoryMappedRegister() //CCER
                        {
                            GetFunc = () => ccer,
                            SetFunc = (val) =>
                                                {
                                                    ccer = val;
                                                }
                        },
                        new MemoryMappedRegister() //CNT
                        {
                            GetFunc = () => 
                                                {
                                                    // While running, the count is not stored; it is
                                                    // derived from elapsed time, so writes to CNT are
                                                    // seen only while the timer is stopped.
                                                    if (timer.Enabled)
                                                    {
                                                        // Tick rate after the prescaler; for example,
                                                        // ClockRate 16,000,000 with PSC 15 gives 1,000,000
                                                        // ticks per second.
                                                        double freq = (double)ClockRate / (psc+1);
                                                        double counter = arr;
                                                        if (up)
                                                        {
                                                            // Up-counting, 2.5 ms after timeStart at 1 MHz gives
                                                            // 2500, held at ARR if the host timer has not yet
                                                            // fired.
                                                            counter = (DateTime.Now - timeStart).TotalSeconds * freq;
                                                            if (counter > arr)
                                                                counter = arr;
                                                        }
                                                        else
                                                        {
                                                            // Down-counting starts from ARR and is held at 0
                                                            // once the computed value would go negative.
                                                            counter = arr - (DateTime.Now - timeStart).TotalSeconds * freq;
                                                            if (counter<0)
                                                                counter = 0;
                                                        }
                                                        // The cast truncates the fraction, so 2500.7 reads
                                                        // as 2500.
                                                        return (uint)counter;
                                                    }
                                                    else
                                                        return cnt;
                                                },
                            SetFunc = (val) =>
                                                {
                                                    // The stored value is also overwritten by SetTimer
                                                    // whenever a period starts.
                                                    cnt = val;
                                                }
                        },
                        new MemoryMappedRegister() //PSC
                        {
                            GetFunc = () => psc,
                            SetFunc = (val) =>
                                                {
                                                    // A new prescaler takes effect only at the next
                                                    // SetTimer call, that is, at the next update or
                                                    // control-register write.
                                                    psc = val;
                                                }
                        },
                        new MemoryMappedRegister() //ARR
                        {
                            GetFunc = () => arr,
                            SetFunc = (val) =>
                                                {
                                                    // A new ARR changes CNT clamping and down-count
                                                    // reads at once, but the host timer interval only
                                                    // changes at the next SetTimer call.
                                                    arr = val;
                                                }
                        },
                        new MemoryMappedRegister() //RCR
                        {
                            GetFunc = () => 0,
                            SetFunc = (val) =>
                                                {
                                                }
                        },
                        new MemoryMappedRegister() //CCR1
                        {
                            GetFunc = () => ccr1,
                            SetFunc = (val) =>
                                                {
                                                    ccr1 = val;
                                                }
                        },
                        new MemoryMappedRegister() //CCR2
                        {
                            GetFunc = () => ccr2,
                            SetFunc = (val) =>
                                                {
                                                    ccr2 = val;
                                                }
                        },
                        new MemoryMappedRegister() //CCR3
                        {
                            GetFunc = () => ccr3,
                            SetFunc = (val) =>
                                                {
                                                    ccr3 = val;
                                                }
                        },
                        new MemoryMappedRegister() //CCR4
                        {
                            GetFunc = () => ccr4,
                            SetFunc = (val) =>
                                                {
                                                    ccr4 = val;
                                                }
                        },
                        new MemoryMappedRegister() //BDTR
                        {
                            GetFunc = () => 0,
                            SetFunc = (val) =>
                                                {
                                                }
                        },
                        new MemoryMappedRegister() //DCR
                        {
                            GetFunc = () => dcr,
                            SetFunc = (val) =>
                                                {
                                                    dcr = val;
                                                }
                        },
                        new MemoryMappedRegister() //DMAR
                        {
                            GetFunc = () => dmar,
                            SetFunc = (val) =>
                                                {
                                                    dmar = val;
                                                }
                        },
                        new MemoryMappedRegister() //OR
                        {
                            GetFunc = () => or,
                            SetFunc = (val) =>
                                                {
                                                    or = val;
                                                }
                        }
                });
        }
        /// <summary>
        /// Runs once at the end of each period, because AutoReset is off.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // UIF is set only when the update interrupt is enabled, so with DIER bit 0 clear the
            // flag stays as it was.
            if ((dier & 0x1) == 0x1)
            {
                sr_uif = 1;
                //Trigger interrupt
                cpu.Interrupt(intvec);
            }


            // In center-aligned mode each period reverses direction, so an up period of ARR+1
            // ticks is followed by a down period of the same length.
            if (cr1_cms != 0)
            {
                up = !up;
            }
            // One-pulse mode clears CEN at the update, which stops the timer. AutoReset is off, so
            // re-arming here also picks up any PSC or ARR change made during the period.
            if (cr1_opm == 1)
                cr1_cen = 0;
            SetTimer();
        }

        private void SetTimer()
        {
            // With the clock off or CEN clear, the host timer is stopped and CNT reads fall back
            // to the stored cnt.
            if (!ClockEnabled || cr1_cen != 1)
            {
                timer.Stop();
                return;
            }
            double freq = (double)ClockRate / (psc + 1);
            // In center-aligned mode the direction is left as Timer_Elapsed set it; after Reset it
            // is false, so the first center-aligned period counts down from ARR.
            if (cr1_cms == 0)
                up = cr1_dir == 0;
            // This is computed in 64 bits, so ARR 0xFFFFFFFF (the reset value) gives 2^32 ticks
            // rather than wrapping to a 0 ms interval, which System.Timers.Timer rejects.
            ulong period = (ulong)arr + 1;
            // This start value is what CNT reads after the timer stops; after a one-pulse up
            // period, for example, CNT reads 0 rather than ARR.
            if (up) cnt = 0;
            else cnt = arr;
            timer.AutoReset = false;
            // The interval is in milliseconds, (ARR+1) ticks divided by the tick rate. For
            // example, ARR 999 at 1 MHz gives 1 ms. The timer takes at most int.MaxValue ms, which
            // the reset ARR passes from a 2 kHz tick rate down.
            timer.Interval = Math.Min(((double) period) * 1000  / freq, int.MaxValue);
            // Taken just before Start so the CNT getter measures from the same moment the interval
            // begins.
            timeStart = DateTime.Now;
            timer.Start();
        }


        /// <summary>
        /// Called to enable or disable the clock to the timer
        /// </summary>
        public override bool ClockEnabled
        {
            get => base.ClockEnabled;
            set
            {
                // The base value must be set first, because SetTimer reads ClockEnabled to decide
                // whether to run.
                base.ClockEnabled = value;
                // Enabling the clock with CEN already set starts a fresh period; disabling it
                // stops the host timer.
                SetTimer();
            }
        }

        /// <summary>
        /// Sets the frequency of the clock running the peripheral.
        /// </summary>
        public override int ClockRate
        {
            get => base.ClockRate;
            set
            {
                // Stored before SetTimer so the new rate is used for the interval.
                base.ClockRate = value;
                // A rate change restarts a running period with the new interval.
                SetTimer();
            }
        }

        /// <summary>
        /// Reset the timer peripheral
        /// </summary>
        public override void Reset()
        {
            // base.Reset turns the clock off, which stops the System.Timers.Timer.
            base.Reset();
            // Fields are cleared without calling SetTimer, so the host timer's state depends on
            // the base reset having stopped it.
            cr1_ckd = 0;
            cr1_arpe = 0;
            cr1_cms = 0;
            cr1_dir = 0;
            cr1_opm = 0;
            cr1_urs = 0;
            cr1_udis = 0;
            cr1_cen = 0;
            cr2_ti1s = 0;
            cr2_mms = 0;
            cr2_ccds = 0;
            smcr_etp = 0;
            smcr_ece = 0;
            smcr_etps = 0;
            smcr_etf = 0;
            smcr_msm = 0;
            smcr_ts = 0;
            smcr_sms = 0;
            dier = 0;
            sr_uif = 0;
            ccmr1 = 0;
            ccmr2 = 0;
            ccer = 0;
            cnt = 0;
            psc = 0;
            arr = 0xFFFFFFFF;
            ccr1 = 0;
            ccr2 = 0;
            ccr3 = 0;
            ccr4 = 0;
            dcr = 0;
            dmar = 0;
            or = 0;
            // Center-aligned counting after reset therefore begins with a down period.
            up = false;
        }
    }
}
