/*
 * Declares a parameterless callback type that returns a boolean result.
 */
namespace Emulator
{
    public delegate bool DmaRequest();
}
