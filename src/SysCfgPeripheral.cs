namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the system configuration controller. Its EXTICR registers
    /// choose the port of each EXTI line, which GpioPeripheral.SetPinState reads.
    /// </summary>
    public class SysCfgPeripheral : ClockEnabledPeripheral
    {
        /// <summary>
        /// Each field holds only the bits its SetFunc keeps, so reads return the masked value.
        /// </summary>
        private uint memrmp;
        private uint pmc;
        private uint exticr1;
        private uint exticr2;
        private uint exticr3;
        private uint exticr4;
        private uint cmpcr;

        public uint SYSCFG_EXTICR1 { get { return exticr1; } }
        public uint SYSCFG_EXTICR2 { get { return exticr2; } }
        public uint SYSCFG_EXTICR3 { get { return exticr3; } }
        public uint SYSCFG_EXTICR4 { get { return exticr4; } }

        public SysCfgPeripheral(uint startaddr) : base(startaddr)
        {
            // Registers are listed in address order, one every 4 bytes. The two reserved entries
            // keep CMPCR at offset 0x20.
            SetRegs(new MemoryMappedRegister[]
                {
                    new MemoryMappedRegister() //MEMRMP
                    {
                        // Only the low two bits are stored; writes to other bits read back as 0.
                        GetFunc = () => memrmp,
                        SetFunc = (val) => { memrmp = val & 0x3; }
                    },
                    new MemoryMappedRegister() //PMC
                    {
                        GetFunc = () => pmc,
                        SetFunc = (val) => { pmc = val & 0x00010000; }
                    },
                    // Each EXTICR holds four 4-bit fields; only the low 16 bits exist.
                    new MemoryMappedRegister() //EXTICR1
                    {
                        GetFunc = () => exticr1,
                        SetFunc = (val) => { exticr1 = val & 0xffff; }
                    },
                    new MemoryMappedRegister() //EXTICR2
                    {
                        GetFunc = () => exticr2,
                        SetFunc = (val) => { exticr2 = val & 0xffff; }
                    },
                    new MemoryMappedRegister() //EXTICR3
                    {
                        GetFunc = () => exticr3,
                        SetFunc = (val) => { exticr3 = val & 0xffff; }
                    },
                    new MemoryMappedRegister() //EXTICR4
                    {
                        GetFunc = () => exticr4,
                        SetFunc = (val) => { exticr4 = val & 0xffff; }
                    },
                    new MemoryMappedRegister() //Reserved
                    {
                        GetFunc = () => 0,
                        SetFunc = (val) => { }
                    },
                    new MemoryMappedRegister() //Reserved
                    {
                        GetFunc = () => 0,
                        SetFunc = (val) => { }
                    },
                    new MemoryMappedRegister() //CMPCR
                    {
                        // READY (bit 8) follows CMP_PD (bit 0): the cell is ready as soon as it
                        // is switched on, as the RCC ready flags are.
                        GetFunc = () => cmpcr | (cmpcr << 8),
                        SetFunc = (val) => { cmpcr = val & 0x1; }
                    }
                });
        }

        public void Reset()
        {
            // Turning the clock off and zeroing every field puts every EXTI port field back to 0.
            ClockEnabled = false;
            memrmp = 0;
            pmc = 0;
            exticr1 = 0;
            exticr2 = 0;
            exticr3 = 0;
            exticr4 = 0;
            cmpcr = 0;
        }
    }
}
