using System;

namespace Emulator
{
    /// <summary>
    /// Tells why the CPU stopped: a breakpoint, the end of a step, or a suspend request or an
    /// internal error.
    /// </summary>
    public class SuspendEventArgs : EventArgs
    {
        private SuspendType type;

        public SuspendType Type { get { return type; } }
        public SuspendEventArgs(SuspendType type)
        {
            this.type = type;
        }
    }
}
