/*
 * Declares the callback a MemoryMappedRegister uses to write a 32-bit value.
 */
using System;

namespace Emulator
{
    public delegate void SetRegVal(UInt32 val);
}
