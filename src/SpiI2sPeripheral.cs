/*
 * Emulates a memory-mapped SPI/I2S peripheral, together with the event-argument types that
 * emulated peripherals use to pass GPIO, USART, I2C, SPI and ADC traffic to outside handlers.
 * Guest register accesses reach the peripheral through MemoryMappedRegister get/set lambdas. A
 * data-register write in SPI mode raises MasterTransmitReceive once per byte and stores the
 * handler's RxDataByte reply as the received data. In I2S mode, writes are collected and one event
 * is raised for every four bytes. The TXE and RXNE status fields that these paths update also
 * decide what DmaReqTx and DmaReqRx report.
 */
using System;

namespace Emulator
{
    public struct McuPin
    {
        public GpioPort Port { get; set; }
        public int Pin { get; set; }

        /// <summary>
        /// Pin -1 is the value IsUndefined tests for, and IsUndefined never looks at the Port.
        /// </summary>
        static McuPin _undefined = new McuPin() { Port = GpioPort.GpioA, Pin = -1 };
        public static McuPin Undefined
        {
            get { return _undefined; }
        }
        public bool IsUndefined
        {
            get { return Pin == -1; }
        }
    }

    public class GpioEventArgs : EventArgs
    {
        McuPin pin;
        bool state;
        public McuPin Pin { get { return pin; } }
        public bool State { get { return state; } }
        public GpioEventArgs(GpioPort port, int pin, bool state)
        {
            this.state = state;
            this.pin = new McuPin() { Port = port, Pin = pin };
        }
    }
    public class UsartEventArgs : EventArgs
    {
        byte data;
        UsartConfig config;
        McuPin pin;
        public UsartEventArgs(byte data, McuPin pin, UsartConfig usartConfig)
        {
            this.pin = pin;
            this.data = data;
            config = usartConfig;
        }
        public McuPin Pin { get { return pin; } }
        public byte Data { get { return data; } }
        public UsartConfig UsartConfig { get { return config; } }
    }
    public class I2cEventArgs : EventArgs
    {
        byte data;
        I2cConfig config;
        McuPin sclPin;
        McuPin sdaPin;
        bool read;
        bool isAddr;
        bool ack;
        public I2cEventArgs(byte data, McuPin sclPin, McuPin sdaPin, bool isAddr, bool read, bool ack, I2cConfig config)
        {
            this.sclPin = sclPin;
            this.sdaPin = sdaPin;
            this.data = data;
            this.read = read;
            this.isAddr = isAddr;
            this.ack = ack;
            this.config = config;
        }
        public McuPin SclPin { get { return sclPin; } }
        public McuPin SdaPin { get { return sdaPin; } }
        /// <summary>
        /// Data and Ack have setters, so a handler can write a reply into the same object that the
        /// raiser still holds.
        /// </summary>
        public byte Data { get { return data; } set { data = value; } }
        public bool IsRead { get { return read; } }
        public bool IsAddr { get { return isAddr; } }
        public bool Ack { get { return ack; } set { ack = value; } }
        public I2cConfig Config { get { return config; } }
    }
    public class SpiEventArgs : EventArgs
    {
        byte[] txData;
        McuPin sckPin;
        McuPin mosiPin;
        McuPin misoPin;
        SpiConfig config;
        public SpiEventArgs(byte txdata, McuPin sckPin, McuPin mosiPin, McuPin misoPin, SpiConfig config)
        {
            // The single byte is wrapped in a one-element array so that TxDataByte, which reads
            // index 0, works for both constructors.
            this.txData = new byte[] { txdata };
            this.sckPin = sckPin;
            this.mosiPin = mosiPin;
            this.misoPin = misoPin;
            this.config = config;

        }
        public SpiEventArgs(byte[] txdata, McuPin sckPin, McuPin mosiPin, McuPin misoPin, SpiConfig config)
        {
            // The array is kept by reference. The I2S path passes its shared i2sbuffer here, so a
            // handler that keeps TxData after the event returns will see bytes from later writes.
            this.txData = txdata;
            this.sckPin = sckPin;
            this.mosiPin = mosiPin;
            this.misoPin = misoPin;
            this.config = config;
        }
        public byte TxDataByte { get { return txData[0]; } }
        public byte[] TxData { get { return txData; } }
        public McuPin SckPin { get { return sckPin; } }
        public McuPin MosiPin { get { return mosiPin; } }
        public McuPin MisoPin { get { return misoPin; } }
        public SpiConfig Config { get { return config; } }
        /// <summary>
        /// RxDataByte stays 0 unless a handler sets it, so with no subscriber every received byte
        /// is 0.
        /// </summary>
        public byte RxDataByte { get; set; }
    }
    public class AdcEventArgs : EventArgs
    {
        McuPin pin;
        AdcConfig config;
        public uint Data { get; set; }
        public AdcEventArgs(McuPin pin, AdcConfig config)
        {
            this.pin = pin;
            this.config = config;
        }
        public McuPin Pin { get { return pin; } }
        public AdcConfig Config { get { return config; } }

    }
    public class SpiI2sPeripheral : ClockEnabledPeripheral
    {
        uint cr1;
        uint cr2;
        uint sr_chside;
        uint sr_txe;
        uint sr_rxne;
        uint sr_busy;
        uint dr;
        uint crcpoly;
        uint rxcrc;
        uint txcrc;
        uint i2scfgr;
        uint i2spr;
        public event EventHandler<SpiEventArgs> MasterTransmitReceive;
        SpiConfig config;
        /// <summary>
        /// Holds two 16-bit I2S writes, four bytes, before one event is raised, and i2sdatacount is
        /// the next write position.
        /// </summary>
        byte[] i2sbuffer = new byte[4];
        int i2sdatacount = 0;
        public McuPin MosiPin { get; set; }
        public McuPin MisoPin { get; set; }
        public McuPin SckPin { get; set; }
        public McuPin NssPin { get; set; }
        Stm32Cpu cpu;
        int intvec;
        public SpiI2sPeripheral(uint startaddr, Stm32Cpu cpu, int intvec) : base(startaddr)
        {

            this.cpu = cpu;
            this.intvec = intvec;
            // Reset runs before the registers are built so that the fields and all four pins hold
            // defined values from the start.
            Reset();

            SetRegs(new MemoryMappedRegister[]{
                // SPI_CR1
                new MemoryMappedRegister{GetFunc=()=>cr1,SetFunc=(uint val)=>{
                        cr1=val;
                        // When bit 9 is set, bit 8 becomes the level driven on NssPin, if one is
                        // assigned. For example, 0x300 drives it high and 0x200 drives it low.
                        if((val&(1u<<9))==(1u<<9))//NSS
                            if(!NssPin.IsUndefined)
                                cpu.Peripherals.SetGpioState(NssPin.Port,NssPin.Pin,(val&(1u<<8))==(1u<<8));
                        UpdateConfig();
                    } },
                // SPI_CR2
                new MemoryMappedRegister{GetFunc=()=>cr2,SetFunc=(uint val)=>{cr2=val;UpdateConfig();} },
                // SPI_SR
                new MemoryMappedRegister{GetFunc=()=>{return (sr_busy<<7)+(sr_chside<<2)+(sr_txe<<1)+ sr_rxne;},SetFunc=(uint val)=>{ } },
                // SPI_DR
                new MemoryMappedRegister{GetFunc=()=>{
                        // Reading DR clears RXNE, which also makes DmaReqRx false until the next
                        // SPI transfer.
                        sr_rxne=0;
                        return dr;
                    },SetFunc=(uint val)=>{
                        // Bit 6 is tested before the I2S check, so SPI takes priority. A write
                        // made when neither mode is enabled is dropped.
                        if((cr1&(1u<<6))==(1u<<6))//SPI enabled
                        {
                            uint resp=0;
                            if((cr1&(1u<<11))==(1u<<11))// 16 bit
                            {
                                // A 16-bit frame is sent as two byte transactions, and bit 7 picks
                                // the order. For 0x1234 sent LSB first, 0x34 goes out first and
                                // its reply becomes bits 0–7, then 0x12 goes out and its reply
                                // becomes bits 8–15.
                                if((cr1&(1u<<7))==(1u<<7))//LSB first
                                {
                                    resp=OnTransmitReceive((byte)val);
                                    resp|=((uint)OnTransmitReceive((byte)(val>>8)))<<8;
                                }
                                else
                                {
                                    // When MSB first, the high byte goes out first, but each reply
                                    // still lands in the half that matches its byte.
                                    resp=((uint)OnTransmitReceive((byte)(val>>8)))<<8;
                                    resp|= OnTransmitReceive((byte)val);
                                }
                            }
                            else
                            {
                                resp= OnTransmitReceive((byte)val);
                            }
                            // The transfer finishes before the write returns, so TXE is set and
                            // BUSY cleared at once, and DR is overwritten with the reply.
                            sr_txe=1;
                            sr_busy=0;
                            dr=resp;
                            sr_rxne=1;

                        }
                        else if((i2scfgr&(3u<<10))==(3u<<10))//I2S enabled
                        {
                            // Each write adds its low 16 bits, low byte first. The second write
                            // brings the count to 4 and fires the event with the whole buffer.
                            // Replies are ignored, and DR and RXNE are left unchanged.
                            i2sbuffer[i2sdatacount++]=(byte)val;
                            i2sbuffer[i2sdatacount++]=(byte)(val>>8);
                            if(i2sdatacount>=i2sbuffer.Length)
                            {
                                var args=new SpiEventArgs(i2sbuffer,SckPin,MosiPin,MisoPin,config);
                                MasterTransmitReceive?.Invoke(this,args);
                                i2sdatacount=0;
                            }
                            sr_txe=1;
                            sr_busy=0;
                        }

                     } },
                // SPI_CRCPR
                new MemoryMappedRegister{GetFunc=()=>crcpoly,SetFunc=(uint val)=>{crcpoly=val; } },
                // SPI_RXCRCR
                new MemoryMappedRegister{GetFunc=()=>rxcrc,SetFunc=(uint val)=>{ } },
                // SPI_TXCRCR
                new MemoryMappedRegister{GetFunc=()=>txcrc,SetFunc=(uint val)=>{ } },
                // SPI_I2SCFGR
                new MemoryMappedRegister{GetFunc=()=>i2scfgr,SetFunc=(uint val)=>{i2scfgr=val;UpdateConfig(); } },
                // SPI_I2SPR
                new MemoryMappedRegister{GetFunc=()=>i2spr,SetFunc=(uint val)=>{i2spr=val;UpdateConfig(); } }

            });
        }
        /// <summary>
        /// Raises MasterTransmitReceive for a single byte and returns whatever RxDataByte the
        /// handler left, which is 0 when there is no subscriber.
        /// </summary>
        private uint OnTransmitReceive(byte val)
        {
            var args = new SpiEventArgs(val, SckPin, MosiPin, MisoPin, config);
            MasterTransmitReceive?.Invoke(this, args);
            return args.RxDataByte;
        }
        void UpdateConfig()
        {
            // Each call replaces config with a new empty object, and only events created
            // afterwards carry that object.
            config = new SpiConfig() { };


        }
        public bool DmaReqTx()
        {
            // A TX DMA request needs bit 1 of CR2 and a set TXE. Because transfers complete at
            // once, TXE is normally 1.
            return (cr2 & (1u << 1)) == (1u << 1) && sr_txe == 1;
        }
        public bool DmaReqRx()
        {
            // An RX DMA request needs bit 0 of CR2 and a pending received value, which a DR read
            // clears.
            return (cr2 & (1u << 0)) == (1u << 0) && sr_rxne == 1;
        }
        /// <summary>
        /// Restores power-on values: TXE set, a CRC polynomial of 7, an empty I2S buffer, the clock
        /// disabled and all pins undefined. Event subscribers are kept.
        /// </summary>
        public void Reset()
        {
            ClockEnabled = false;
            cr1 = 0;
            cr2 = 0;
            sr_busy = 0;
            sr_chside = 0;
            sr_rxne = 0;
            sr_txe = 1;
            crcpoly = 7;
            dr = 0;
            rxcrc = 0;
            txcrc = 0;
            i2scfgr = 0;
            i2spr = 0;
            i2sdatacount = 0;
            UpdateConfig();
            MosiPin = McuPin.Undefined;
            MisoPin = McuPin.Undefined;
            SckPin = McuPin.Undefined;
            NssPin = McuPin.Undefined;

        }
    }
    public class SpiConfig
    {
        public SpiConfig()
        {
        }
    }
}
