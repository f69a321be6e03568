/*
 * Carries a CPU status change to event handlers: whether the CPU is running, the IsFromGdb flag
 * and a message, all fixed at construction and read-only afterwards.
 */
using System;

namespace Emulator
{
    public class CpuStatusEventArgs : EventArgs
    {
        private bool running;
        private string msg;
        private bool fromGdb;

        public bool IsRunning { get { return running; } }
        public bool IsFromGdb { get { return fromGdb; } }
        public string Message { get { return msg; } }
        public CpuStatusEventArgs(bool fromGdb, bool running, string msg)
        {
            this.fromGdb = fromGdb;
            this.running = running;
            this.msg = msg;
        }
    }
}
