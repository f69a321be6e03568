/*
 * Emulates RAM as a byte array that covers the addresses from offset up to offset plus size. Each
 * access subtracts offset to get the array index, and multi-byte values use BitConverter's host
 * byte order. Only HasAddress checks the range, so callers must call it before reading or writing.
 */
using System;

namespace Emulator
{
    public class Sram : IMemory
    {
        byte[] mem;
        uint offset;
        public byte[] RawBytes { get { return mem; } }
        public Sram(uint size, uint offset)
        {
            this.offset = offset;
            mem = new byte[(int)size];
        }
        public bool HasAddress(uint address)
        {
            // The uint offset and the int Length add up as a long, so the sum cannot wrap. For an
            // offset of 0x20000000 and a size of 0x5000, the highest accepted address is
            // 0x20004FFF.
            return address >= offset && address < offset + mem.Length;
        }

        public byte MemReadByte(uint address)
        {
            return mem[(int)(address - offset)];
        }

        public ushort MemReadHalfWord(uint address)
        {
            return BitConverter.ToUInt16(mem, (int)(address - offset));
        }

        public uint MemReadWord(uint address)
        {
            return BitConverter.ToUInt32(mem, (int)(address - offset));
        }

        public void MemWrite(uint address, uint val)
        {
            // Four bytes are written with no bounds check, so a word that starts in the last three
            // bytes of the region throws instead of being truncated.
            byte[] bytes = BitConverter.GetBytes(val);
            mem[(int)(address - offset)] = bytes[0];
            mem[(int)(address - offset) + 1] = bytes[1];
            mem[(int)(address - offset) + 2] = bytes[2];
            mem[(int)(address - offset) + 3] = bytes[3];
        }

        public void MemWrite(uint address, byte val)
        {
            mem[(int)(address - offset)] = val;
        }

        public void MemWrite(uint address, ushort val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            mem[(int)(address - offset)] = bytes[0];
            mem[(int)(address - offset) + 1] = bytes[1];
        }
        public void Reset()
        {
            // Zeroes the contents but keeps the size and offset.
            Array.Clear(mem, 0, mem.Length);
        }
    }
}
