namespace Emulator
{
    /// <summary>
    /// A block of 32-bit memory mapped registers, one every 4 bytes from StartAddr. Byte and half
    /// word accesses reach the register that holds them: a read shifts the register value down, a
    /// write reads the register, replaces the addressed bytes and writes the whole value back.
    /// </summary>
    public class MemoryMappedRegisterBlock : IMemory
    {
        private MemoryMappedRegister[] regs = new MemoryMappedRegister[0];

        public uint StartAddr { get; private set; }

        public MemoryMappedRegisterBlock(uint startaddr)
        {
            StartAddr = startaddr;
        }

        public MemoryMappedRegisterBlock(uint startaddr, MemoryMappedRegister[] regs)
            : this(startaddr)
        {
            SetRegs(regs);
        }

        /// <summary>
        /// Replaces the register set; regs[0] sits at StartAddr, regs[1] at StartAddr + 4 and so on.
        /// </summary>
        protected void SetRegs(MemoryMappedRegister[] regs)
        {
            this.regs = regs;
        }

        public virtual bool HasAddress(uint address)
        {
            return address >= StartAddr && address < StartAddr + (long)regs.Length * 4;
        }

        /// <summary>
        /// Reads the register holding address. An address outside the block throws
        /// InvalidMemoryAccessException.
        /// </summary>
        public virtual uint MemReadWord(uint address)
        {
            return GetReg(address).GetFunc();
        }

        public virtual void MemWrite(uint address, uint val)
        {
            GetReg(address).SetFunc(val);
        }

        public byte MemReadByte(uint address)
        {
            return (byte)(MemReadWord(address & ~3u) >> (int)((address & 3) * 8));
        }

        public ushort MemReadHalfWord(uint address)
        {
            return (ushort)(MemReadWord(address & ~3u) >> (int)((address & 2) * 8));
        }

        public void MemWrite(uint address, byte val)
        {
            WritePart(address & ~3u, (int)((address & 3) * 8), 0xffu, val);
        }

        public void MemWrite(uint address, ushort val)
        {
            WritePart(address & ~3u, (int)((address & 2) * 8), 0xffffu, val);
        }

        private void WritePart(uint address, int shift, uint mask, uint val)
        {
            uint old = MemReadWord(address);
            MemWrite(address, (old & ~(mask << shift)) | ((val & mask) << shift));
        }

        private MemoryMappedRegister GetReg(uint address)
        {
            if (!HasAddress(address))
                throw new InvalidMemoryAccessException();
            return regs[(address - StartAddr) >> 2];
        }
    }
}
