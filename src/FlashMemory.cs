using System;

namespace Emulator
{
    /// <summary>
    /// The on-chip flash. It answers at its own address and, as with the boot pins set to boot
    /// from main flash, at address 0, so the vector table reads from VTOR 0 reach it.
    /// </summary>
    public class FlashMemory : IMemory
    {
        byte[] mem;
        uint startAddr;

        /// <summary>
        /// The backing array; the CPU fetches instructions from it directly.
        /// </summary>
        public byte[] ProgramMemory { get { return mem; } }

        public FlashMemory(uint size, uint startaddr)
        {
            mem = new byte[(int)size];
            startAddr = startaddr;
        }

        public bool HasAddress(uint address)
        {
            return address < mem.Length || (address >= startAddr && address - startAddr < mem.Length);
        }

        /// <summary>
        /// Index of the address in ProgramMemory; throws InvalidMemoryAccessException outside
        /// flash and its alias.
        /// </summary>
        private int Offset(uint address)
        {
            if (!HasAddress(address))
                throw new InvalidMemoryAccessException();
            return (int)(address >= startAddr ? address - startAddr : address);
        }

        public byte MemReadByte(uint address)
        {
            return mem[Offset(address)];
        }

        public ushort MemReadHalfWord(uint address)
        {
            return BitConverter.ToUInt16(mem, Offset(address));
        }

        public uint MemReadWord(uint address)
        {
            return BitConverter.ToUInt32(mem, Offset(address));
        }

        public void MemWrite(uint address, uint val)
        {
            Write(address, BitConverter.GetBytes(val));
        }

        public void MemWrite(uint address, byte val)
        {
            mem[Offset(address)] = val;
        }

        public void MemWrite(uint address, ushort val)
        {
            Write(address, BitConverter.GetBytes(val));
        }

        /// <summary>
        /// Erased flash reads as 0xFF.
        /// </summary>
        public void Erase(uint address, uint length)
        {
            for (uint a = 0; a < length; a++)
                mem[Offset(address + a)] = 0xff;
        }

        public void Write(uint address, byte[] data)
        {
            Array.Copy(data, 0, mem, Offset(address), data.Length);
        }
    }
}
