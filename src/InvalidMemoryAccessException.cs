using System;

namespace Emulator
{
    /// <summary>
    /// Exception used by the emulator for illegal memory accesses, where the memory is simply not defined in the peripheral datasheet.
    /// </summary>
    public class InvalidMemoryAccessException : Exception
    {
        /// <summary>
        /// This exception carries no message. The type alone signals an access to an address with
        /// no defined register.
        /// </summary>
        public InvalidMemoryAccessException()
        {
        }
    }
}
