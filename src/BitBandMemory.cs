/*
 * Maps each 32-bit word of a bit-band window onto one bit of an underlying memory, so reads return
 * that bit as 0 or 1 and writes change only that bit through a read-modify-write of its byte.
 */
namespace Emulator
{
    class BitBandMemory : IMemory
    {
        IMemory baseMem;
        uint baseMemAddress;
        uint bitbandBaseAddress;
        uint bitbandMemSize;

        public BitBandMemory(IMemory baseMem, uint baseMemAddress, uint bitbandBaseAddress, uint bitbandMemSize)
        {
            this.baseMem = baseMem;
            this.baseMemAddress = baseMemAddress;
            this.bitbandBaseAddress = bitbandBaseAddress;
            this.bitbandMemSize = bitbandMemSize;
        }

        public bool HasAddress(uint address)
        {
            return (address >= bitbandBaseAddress) && (address < (bitbandBaseAddress + bitbandMemSize));
        }

        /// <summary>
        /// Narrower reads return the same 0 or 1 as a word read.
        /// </summary>
        public byte MemReadByte(uint address)
        {
            return (byte)MemReadWord(address);
        }

        public ushort MemReadHalfWord(uint address)
        {
            return (ushort)MemReadWord(address);
        }

        public uint MemReadWord(uint address)
        {
            // Each base byte spans 32 window bytes, eight bits of four bytes each: offset 0x24
            // gives byte 0x24 >> 5 = 1 and bit (0x24 >> 2) & 7 = 1.
            uint byteAddress = baseMemAddress + (((address - bitbandBaseAddress) >> 5));
            uint bit = ((address - bitbandBaseAddress) >> 2) & 7;
            byte val = baseMem.MemReadByte(byteAddress);

            return (uint)((val >> (int)bit) & 1);
        }

        public void MemWrite(uint address, uint val)
        {
            uint byteAddress = baseMemAddress + (((address - bitbandBaseAddress) >> 5));
            uint bit = ((address - bitbandBaseAddress) >> 2) & 7;
            byte oldval = baseMem.MemReadByte(byteAddress);

            // Clears the target bit, then ORs in bit 0 of val, so writing 2 stores 0 and writing 3
            // stores 1.
            oldval = (byte)((oldval & ~(1 << (int)bit)) | ((val & 1) << (int)bit));

            baseMem.MemWrite(byteAddress, oldval);
        }

        public void MemWrite(uint address, byte val)
        {
            MemWrite(address, (uint)val);
        }

        public void MemWrite(uint address, ushort val)
        {
            MemWrite(address, (uint)val);
        }
    }
}
