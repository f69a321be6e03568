/*
 * Defines the suspend reasons and a breakpoint holding an address and an integer kind.
 */
namespace Emulator
{
    public enum SuspendType
    {
        BreakPoint,
        Stepped,
        Suspended
    }

    public struct Breakpoint
    {
        public uint Address;
        public int Kind;
    }
}
