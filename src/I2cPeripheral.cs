/*
 * Emulates an I2C controller in master mode, passing each address, written byte and read request
 * to MasterReadWrite handlers, which answer through the event arguments. The expected order is:
 * set START in CR1, which sets SB; write the address byte to DR, which raises an address event and
 * sets ADDR or AF; read SR1 then SR2 to clear ADDR. In receiver mode that SR2 read also fetches
 * the first byte into DR. After that, each DR write in transmitter mode sends a byte, and each DR
 * read in receiver mode returns the held byte and fetches the next. STOP ends the transfer, right
 * away when transmitting, or after the next DR read when receiving.
 */
using System;

namespace Emulator
{
    public class I2cPeripheral : ClockEnabledPeripheral
    {
        /// <summary>
        /// cr1_pos and cr1_start are only cleared in Reset, so the POS and START bits of CR1 always
        /// read 0.
        /// </summary>
        uint cr1_pos;
        uint cr1_ack;
        uint cr1_stop;
        uint cr1_start;
        uint cr1_pe;

        uint cr2;
        uint oar1;
        uint oar2;
        uint dr;

        uint sr1_af;
        uint sr1_txe;
        uint sr1_rxne;
        uint sr1_btf;
        uint sr1_addr;
        uint sr1_sb;

        uint sr2_tra;
        uint sr2_busy;
        uint sr2_msl;

        uint ccr;
        uint trise;
        uint fltr;

        /// <summary>
        /// Built from ClockRate and passed in every event so handlers can see the bus clock.
        /// </summary>
        I2cConfig config;

        Stm32Cpu cpu;
        int intvec;

        /// <summary>
        /// Set by an SR1 read and cleared by START or an address send; SR2 clears ADDR only when it
        /// is set, which enforces the SR1-then-SR2 order.
        /// </summary>
        bool sr1read;
        /// <summary>
        /// Set by an SR2 read and cleared by an address send; no other shown code reads it.
        /// </summary>
        bool sr2read;

        public I2cPeripheral(uint startaddr) : base(startaddr)
        {
            SetRegs(new MemoryMappedRegister[]
                {
                        new MemoryMappedRegister() //CR1
                        {
                            // For example, with ACK and PE set this reads 0x401.
                            GetFunc = () => (cr1_pos << 11 | cr1_ack << 10 | cr1_stop << 9 | cr1_start << 8 | cr1_pe),
                            SetFunc = (val) =>
                                        {
                                            // START enters master mode and sets SB, so the next DR
                                            // write is treated as an address.
                                            if ((val>> 8 & 0x1) == 1)
                                            {
                                                sr1read = false;
                                                sr2_msl = 1;
                                                sr2_busy = 0;
                                                sr1_sb = 1;
                                            }

                                            // In master receiver mode STOP is held pending so the
                                            // DR read that follows can fetch the last byte;
                                            // otherwise the bus is released at once.
                                            if ((val>> 9 & 0x1) == 1 )
                                            {
                                                if (sr2_msl==1 && sr2_tra==0) //Wait for ACK/NACK before updating STOP
                                                    cr1_stop = 1;
                                                else
                                                {
                                                    sr2_msl = 0;
                                                    sr2_busy = 0;
                                                    cr1_stop = 0;
                                                }
                                            }
                                            // ACK and PE are taken from every write; START and
                                            // STOP are acted on but not stored as written.
                                            cr1_ack = val >> 10 & 0x1;
                                            cr1_pe = val & 0x1;
                                        }
                        },
                        new MemoryMappedRegister() //CR2
                        {
                            GetFunc = () => cr2,
                            SetFunc = (val) =>
                                            {
                                                cr2 = val;
                                            }
                        },
                        new MemoryMappedRegister() //OAR1
                        {
                            GetFunc = () => oar1,
                            SetFunc = (val) =>
                                                {
                                                    oar1 = val;
                                                }
                        },
                        new MemoryMappedRegister() //OAR2
                        {
                            GetFunc = () => oar2,
                            SetFunc = (val) =>
                                                {
                                                    oar2 = val;
                                                }
                        },
                        new MemoryMappedRegister() //DR
                        {
                            GetFunc = () => 
                                                {
                                                    // Reads return the byte already held; any fetch
                                                    // below loads the byte for the next read, so the SR2
                                                    // read after the address supplies the first byte.
                                                    uint temp = dr;

                                                     //Master Receiver data
                                                    if (sr2_msl==1 && sr2_tra==0 && cr1_stop==0)
                                                    {
                                                        // The ACK bit is passed to the handler so it knows
                                                        // whether the master will acknowledge this byte.
                                                        dr = OnMasterDataRead( cr1_ack==1);
                                                        if (cr1_ack == 1)
                                                            sr1_btf = 1; //My guess: What was in the DR should be acked if ACK is set
                                                        sr1_rxne = 1;
                                                    }
                                                    // A pending STOP ends the transfer with this last
                                                    // byte and releases the bus.
                                                    if (cr1_stop == 1)
                                                    {
                                                        cr1_stop = 0;
                                                        sr2_msl = 0;
                                                        sr2_busy = 0;
                                                    }
                                                    return temp;
                                                },
                            SetFunc = (val) =>
                                                {
                                                    // Writes while not in master mode are ignored.
                                                    if (sr2_msl == 0) return; //Assume slave. I don't know how real HW works
                                                    //Send of start sequence
                                                    if (sr1_sb!=0)
                                                    {
                                                        sr1read = false;
                                                        sr2read = false;
                                                        sr1_sb = 0; //Set sr before callback to mock control transfer to clear wait condition
                                                        // The cast keeps the low 8 bits; the handler's Ack
                                                        // decides between ADDR and AF.
                                                        if (OnMasterAddressSend((byte)val))
                                                        {
                                                            sr1_addr = 1;
                                                            // The inverted bit 0 picks the direction: 0xA0 makes
                                                            // this a transmitter (TRA 1) and 0xA1 a receiver
                                                            // (TRA 0).
                                                            sr2_tra = (~val & 0x01);
                                                            sr1_txe = 1;
                                                        }
                                                        else
                                                        {
                                                            sr1_addr = 0;
                                                            // A NACK on the address sets AF and leaves ADDR
                                                            // clear, so the SR2 read fetches nothing.
                                                            sr1_af = 1;
                                                        }
                                                    }
                                                    else if (sr2_tra == 1) //Master Transmitter state
                                                    {
                                                        // In receiver mode with SB clear, DR writes fall
                                                        // through both branches and are ignored.
                                                        if (OnMasterDataWrite((byte) val))
                                                        {
                                                            sr1_txe = 1;
                                                            sr1_btf = 1; //My guess: This write goes to DR, should set this
                                                        }
                                                        else
                                                        {
                                                            sr1_txe = 0;
                                                            // A NACK on data sets AF and clears TXE and BTF.
                                                            sr1_af = 1;
                                                            sr1_btf = 0;
                                                        }
                                                    }
                                                }
                        },
                        new MemoryMappedRegister() //SR1
                        {
                            GetFunc = () => {
                                                // Recorded so a following SR2 read can clear ADDR.
                                                sr1read = true;
                                                return sr1_af << 10 | sr1_txe << 7 | sr1_rxne << 6 | sr1_btf << 2 | sr1_addr << 1 | sr1_sb;
                                            },
                            SetFunc = (val) =>
                                                {
                                                    // Writing 0 to bit 10 clears AF; the other SR1 flags
                                                    // cannot be changed by writes.
                                                    if ((val>>10 & 0x1)==0)
                                                        sr1_af = 0;
                                                }
                        },
                        new MemoryMappedRegister() //SR2
                        {
                            GetFunc = () => 
                                        {
                                            // This clears ADDR after an SR1 read and, in receiver
                                            // mode, pre-fetches the first byte into DR; later SR2
                                            // reads, with ADDR clear, fetch nothing.
                                            if (sr1read && sr1_addr == 1)
                                            {
                                                sr1_addr = 0;

                                                //Master Receiver data
                                                if (sr2_msl == 1 && sr2_tra == 0)
                                                {
                                                    dr = OnMasterDataRead(cr1_ack == 1);
                                                    if (cr1_ack == 1)
                                                        sr1_btf = 1; //My guess: What was in the DR should be acked if ACK is set
                                                    sr1_rxne = 1;
                                                }
                                            }
                                            sr2read = true;
                                            // For example, a master receiver reads 0x1 and a
                                            // master transmitter 0x5.
                                            return sr2_tra << 2 | sr2_busy << 1 | sr2_msl;
                                        },
                            SetFunc = (val) =>
                                                {
                                                }
                        },
                        new MemoryMappedRegister() //CCR
                        {
                            GetFunc = () => ccr,
                            SetFunc = (val) =>
                                                {
                                                    ccr = val;
                                                }
                        },
                        new MemoryMappedRegister() //TRISE
                        {
                            GetFunc = () => trise,
                            SetFunc = (val) =>
                                                {
                                                    trise = val;
                                                }
                        },
                        new MemoryMappedRegister() //FLTR
                        {
                            GetFunc = () => fltr,
                            SetFunc = (val) =>
                                                {
                                                    fltr = val;
                                                }
                        }
                });
        }

        /// <summary>
        /// The clock is turned off, all registers and the read-order flags return to 0, and the
        /// config is rebuilt.
        /// </summary>
        public void Reset()
        {
            ClockEnabled = false;

            cr1_pos = 0;
            cr1_ack = 0;
            cr1_pe = 0;
            cr1_start = 0;
            cr1_stop = 0;

            cr2 = 0;
            oar1 = 0;
            oar2 = 0;
            dr = 0;

            sr1_af = 0;
            sr1_txe = 0;
            sr1_rxne = 0;
            sr1_btf = 0;
            sr1_addr = 0;
            sr1_sb = 0;

            sr2_tra = 0;
            sr2_busy = 0;
            sr2_msl = 0;

            ccr = 0;
            trise = 0;
            fltr = 0;

            sr1read = false;
            sr2read = false;

            UpdateI2cConfig();
        }

        public override int ClockRate
        {
            get => base.ClockRate;
            set
            {
                // The base rate is set first so UpdateI2cConfig picks up the new value.
                base.ClockRate = value;
                UpdateI2cConfig();
            }
        }

        private void UpdateI2cConfig()
        {
            // The config is rebuilt with the clock rate on every reset and rate change.
            config = new I2cConfig { clockRate = ClockRate };
        }

        /// <summary>
        /// Handlers answer through the arguments: Ack for address and data writes, Data for reads.
        /// </summary>
        public event EventHandler<I2cEventArgs> MasterReadWrite;
        private bool OnMasterAddressSend(byte addr)
        {
            var eventArg = new I2cEventArgs( addr,  SclPin,  SdaPin,  true,  false,  false,  config);
            MasterReadWrite?.Invoke(this, eventArg);
            // The Ack that handlers set on the arguments decides between ADDR/TXE and AF for the
            // address.
            return eventArg.Ack;
        }
        private bool OnMasterDataWrite(byte data)
        {
            var eventArg = new I2cEventArgs(data, SclPin, SdaPin, false, false, false, config);
            MasterReadWrite?.Invoke(this, eventArg);
            return eventArg.Ack;
        }

        private byte OnMasterDataRead( bool ack)
        {
            var eventArg = new I2cEventArgs(0, SclPin, SdaPin, false, true, ack, config);
            MasterReadWrite?.Invoke(this, eventArg);
            // The byte comes from Data as set by a handler and becomes the next value DR returns.
            return eventArg.Data;
        }
        /// <summary>
        /// Both pins are passed in every event raised by this peripheral.
        /// </summary>
        public McuPin SclPin { get; set; }
        public McuPin SdaPin { get; set; }

        /// <summary>
        /// No DMA requests are raised for either direction.
        /// </summary>
        public bool DmaReqRx()
        {
            return false;
        }

        public bool DmaReqTx()
        {
            return false;
        }
    }

    /// <summary>
    /// Holds the bus settings passed to handlers, only the clock rate at present.
    /// </summary>
    public struct I2cConfig
    {
        public int clockRate { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is I2cConfig)) return false;
            I2cConfig cmp = (I2cConfig)obj;
            // Rates that differ by less than 100 compare equal; 100000 and 100050 match, but
            // 100000 and 100100 do not.
            return Math.Abs(this.clockRate - cmp.clockRate) < 100;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }


}
