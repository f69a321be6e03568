/*
 * Gives IMemory a region that answers false to HasAddress, so MemoryMappedRegisterBlocks.FindBlock
 * passes over it and never routes an access here; only a direct call on an access method reaches
 * the throws below.
 */
namespace Emulator
{
    /// <summary>
    /// A region with nothing in it: it holds no address and every access throws
    /// InvalidMemoryAccessException.
    /// </summary>
    public class UnusedMemory : IMemory
    {
        public bool HasAddress(uint address)
        {
            // Because of this false, a MemoryMappedRegisterBlocks holding this region treats the
            // address as unmapped unless a later block in its list holds it.
            return false;
        }

        public byte MemReadByte(uint address)
        {
            throw new InvalidMemoryAccessException();
        }

        public ushort MemReadHalfWord(uint address)
        {
            throw new InvalidMemoryAccessException();
        }

        public uint MemReadWord(uint address)
        {
            throw new InvalidMemoryAccessException();
        }

        public void MemWrite(uint address, uint val)
        {
            throw new InvalidMemoryAccessException();
        }

        public void MemWrite(uint address, byte val)
        {
            throw new InvalidMemoryAccessException();
        }

        public void MemWrite(uint address, ushort val)
        {
            throw new InvalidMemoryAccessException();
        }
    }
}
