namespace Emulator
{
    /// <summary>
    /// Defines read/write functions for a memory mapped register
    /// </summary>
    public struct MemoryMappedRegister
    {
        /// <summary>
        /// Either delegate may be left null in the struct; callers invoke them directly.
        /// </summary>
        public SetRegVal SetFunc;
        public GetRegVal GetFunc;
    }
}
