using System;
using System.IO.Ports;

namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the USART peripherals in asynchronous mode. A byte written
    /// to DR goes out at once through DataTransmitted, so TXE and TC are set again straight away.
    /// </summary>
    public class UsartPeripheral : ClockEnabledPeripheral
    {
        private uint sr;
        private uint dr;
        private uint brr;
        private uint cr1;
        private uint cr2;
        private uint cr3;
        private uint gtpr;

        private UsartConfig config;
        private Stm32Cpu cpu;
        private int intvec;

        public McuPin TxPin { get; set; }
        public McuPin RxPin { get; set; }

        /// <summary>
        /// Raised for every byte sent, with the TX pin and the line settings it was sent with.
        /// </summary>
        public event EventHandler<UsartEventArgs> DataTransmitted;

        public UsartPeripheral(uint startaddr, Stm32Cpu cpu, int intvec) : base(startaddr)
        {
            this.cpu = cpu;
            this.intvec = intvec;
            Reset();

            SetRegs(new MemoryMappedRegister[]
                {
                    new MemoryMappedRegister() //SR
                    {
                        GetFunc = () => sr,
                        SetFunc = (val) =>
                                        {
                                            // RXNE (bit 5), TC (bit 6) and LBD (bit 8) clear by
                                            // writing 0; the other flags are read-only.
                                            sr &= val | ~0x160u;
                                        }
                    },
                    new MemoryMappedRegister() //DR
                    {
                        GetFunc = () =>
                                        {
                                            // Reading DR takes the received byte and clears RXNE
                                            // and the overrun flag.
                                            sr &= ~0x28u;
                                            return dr;
                                        },
                        SetFunc = (val) =>
                                        {
                                            // UE (bit 13) and TE (bit 3) must both be set.
                                            if ((cr1 & 0x2008) != 0x2008)
                                                return;
                                            DataTransmitted?.Invoke(this, new UsartEventArgs((byte)val, TxPin, config));
                                            sr |= 0xc0;
                                            UpdateInterrupt();
                                        }
                    },
                    new MemoryMappedRegister() //BRR
                    {
                        GetFunc = () => brr,
                        SetFunc = (val) => { brr = val & 0xffff; UpdateConfig(); }
                    },
                    new MemoryMappedRegister() //CR1
                    {
                        GetFunc = () => cr1,
                        SetFunc = (val) => { cr1 = val & 0xbfff; UpdateConfig(); UpdateInterrupt(); }
                    },
                    new MemoryMappedRegister() //CR2
                    {
                        GetFunc = () => cr2,
                        SetFunc = (val) => { cr2 = val & 0x7f7f; UpdateConfig(); }
                    },
                    new MemoryMappedRegister() //CR3
                    {
                        GetFunc = () => cr3,
                        SetFunc = (val) => { cr3 = val & 0x0fff; }
                    },
                    new MemoryMappedRegister() //GTPR
                    {
                        GetFunc = () => gtpr,
                        SetFunc = (val) => { gtpr = val & 0xffff; }
                    }
                });
        }

        public override int ClockRate
        {
            get => base.ClockRate;
            set
            {
                base.ClockRate = value;
                UpdateConfig();
            }
        }

        /// <summary>
        /// Takes a byte sent to the RX pin. It is received only when the receiver is on and the
        /// sender's settings equal this USART's; otherwise it is lost.
        /// </summary>
        public void ReceiveData(UsartConfig usartConfig, byte b)
        {
            // UE (bit 13) and RE (bit 2) must both be set.
            if ((cr1 & 0x2004) != 0x2004 || !usartConfig.Equals(config))
                return;
            // A byte arriving while RXNE is still set is an overrun.
            if ((sr & 0x20) != 0)
                sr |= 0x08;
            dr = b;
            sr |= 0x20;
            UpdateInterrupt();
        }

        /// <summary>
        /// Interrupts while a flag is set whose enable bit in CR1 is set: TXE, TC, and RXNE or
        /// overrun.
        /// </summary>
        private void UpdateInterrupt()
        {
            if (((cr1 & 0x80) != 0 && (sr & 0x80) != 0) ||
                ((cr1 & 0x40) != 0 && (sr & 0x40) != 0) ||
                ((cr1 & 0x20) != 0 && (sr & 0x28) != 0))
                cpu.Interrupt(intvec);
        }

        /// <summary>
        /// The baud rate is fck / USARTDIV with USARTDIV = BRR / 16, or with OVER8 (bit 15) set,
        /// fck / (8 x mantissa + fraction). M (bit 12) gives 9-bit words, one of which is the parity
        /// bit when PCE (bit 10) is set.
        /// </summary>
        private void UpdateConfig()
        {
            uint div = (cr1 & 0x8000) == 0 ? brr : ((brr >> 4) << 3) + (brr & 0x7);
            config = new UsartConfig
            {
                BaudRate = div == 0 ? 0 : (int)(ClockRate / div),
                DataBits = ((cr1 & 0x1000) != 0 ? 9 : 8) - ((cr1 & 0x400) != 0 ? 1 : 0),
                Parity = (cr1 & 0x400) == 0 ? Parity.None : (cr1 & 0x200) == 0 ? Parity.Even : Parity.Odd,
                StopBits = new[] { 1.0, 0.5, 2.0, 1.5 }[(cr2 >> 12) & 0x3]
            };
        }

        public bool DmaReqTx()
        {
            // DMAT (CR3 bit 7) with TXE set.
            return (cr3 & 0x80) != 0 && (sr & 0x80) != 0;
        }

        public bool DmaReqRx()
        {
            // DMAR (CR3 bit 6) with RXNE set.
            return (cr3 & 0x40) != 0 && (sr & 0x20) != 0;
        }

        /// <summary>
        /// Reset also clears the pin assignments, which the GPIO settings make again.
        /// </summary>
        public void Reset()
        {
            ClockEnabled = false;
            sr = 0xc0;
            dr = 0;
            brr = 0;
            cr1 = 0;
            cr2 = 0;
            cr3 = 0;
            gtpr = 0;
            TxPin = McuPin.Undefined;
            RxPin = McuPin.Undefined;
            UpdateConfig();
        }
    }

    /// <summary>
    /// The line settings of a USART or of whatever it is connected to.
    /// </summary>
    public struct UsartConfig
    {
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Parity Parity { get; set; }
        public double StopBits { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is UsartConfig)) return false;
            UsartConfig cmp = (UsartConfig)obj;
            // Rates within 3% of each other compare equal, as a real receiver would still sample
            // them right. As with I2cConfig, GetHashCode does not follow this rule.
            return Math.Abs(BaudRate - cmp.BaudRate) * 100 < Math.Max(BaudRate, cmp.BaudRate) * 3 &&
                DataBits == cmp.DataBits && Parity == cmp.Parity && StopBits == cmp.StopBits;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
