/*
 * Declares the callback a MemoryMappedRegister uses to read its 32-bit value.
 */
using System;

namespace Emulator
{
    public delegate UInt32 GetRegVal();
}
