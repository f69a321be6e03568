namespace Emulator
{
    /// <summary>
    /// All addresses are 32 bit; the three MemWrite overloads are chosen by the value's type, so a
    /// literal must be cast to byte or ushort to write fewer than 4 bytes.
    /// </summary>
    public interface IMemory
    {
        /// <summary>
        /// Reads a byte from emulated memory
        /// </summary>
        /// <param name="address">Address to read</param>
        /// <returns>Data at address</returns>
        byte MemReadByte(uint address);

        /// <summary>
        /// Reads a half word from emulated memory
        /// </summary>
        /// <param name="address">Address to read</param>
        /// <returns>Data at address</returns>
        ushort MemReadHalfWord(uint address);

        /// <summary>
        /// Read a word from emulated memory
        /// </summary>
        /// <param name="address">Address to read</param>
        /// <returns>Data at address</returns>
        uint MemReadWord(uint address);

        /// <summary>
        /// Writes a word to emulated memory
        /// </summary>
        /// <param name="address">Address to write</param>
        /// <param name="val">32 bit value to write to memory</param>
        void MemWrite(uint address, uint val);

        /// <summary>
        /// Writes a byte to emulated memory
        /// </summary>
        /// <param name="address">Address to write</param>
        /// <param name="val">8 bit value to write to memory</param>
        void MemWrite(uint address, byte val);

        /// <summary>
        /// Writes a half word to emulated memory
        /// </summary>
        /// <param name="address">Address to write</param>
        /// <param name="val">16 bit value to write to memory</param>
        void MemWrite(uint address, ushort val);

        /// <summary>
        /// Returns true if the address space supports this memory address
        /// </summary>
        bool HasAddress(uint address);
    }
}
