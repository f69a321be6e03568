namespace Emulator
{
    /// <summary>
    /// An address space made of several blocks. Each access goes to the first block whose
    /// HasAddress is true, so the order given to SetRegBlocks decides between overlapping blocks.
    /// </summary>
    public class MemoryMappedRegisterBlocks : IMemory
    {
        private IMemory[] blocks = new IMemory[0];

        protected void SetRegBlocks(IMemory[] blocks)
        {
            this.blocks = blocks;
        }

        public bool HasAddress(uint address)
        {
            return FindBlock(address) != null;
        }

        private IMemory FindBlock(uint address)
        {
            foreach (IMemory block in blocks)
                if (block.HasAddress(address))
                    return block;
            return null;
        }

        /// <summary>
        /// Throws InvalidMemoryAccessException when no block holds the address.
        /// </summary>
        private IMemory GetBlock(uint address)
        {
            IMemory block = FindBlock(address);
            if (block == null)
                throw new InvalidMemoryAccessException();
            return block;
        }

        public byte MemReadByte(uint address)
        {
            return GetBlock(address).MemReadByte(address);
        }

        public ushort MemReadHalfWord(uint address)
        {
            return GetBlock(address).MemReadHalfWord(address);
        }

        public uint MemReadWord(uint address)
        {
            return GetBlock(address).MemReadWord(address);
        }

        public void MemWrite(uint address, uint val)
        {
            GetBlock(address).MemWrite(address, val);
        }

        public void MemWrite(uint address, byte val)
        {
            GetBlock(address).MemWrite(address, val);
        }

        public void MemWrite(uint address, ushort val)
        {
            GetBlock(address).MemWrite(address, val);
        }
    }
}
