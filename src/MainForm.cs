using System;
using System.Windows.Forms;
using Emulator.Devices;

namespace Emulator
{
    /// <summary>
    /// The program's main window. It owns the emulated CPU, whose worker runs while the window is
    /// open.
    /// </summary>
    public class MainForm : Form
    {
        private Stm32Cpu cpu;
        private GdbServer gdbServer;

        public MainForm()
        {
            Text = "STM32F4 Emulator";
            cpu = new Stm32Cpu();
            gdbServer = new GdbServer(cpu);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            cpu.RunWorkerAsync();
            gdbServer.Start();
        }

        /// <summary>
        /// Stops the debugger server and kills the CPU and its peripheral threads, so the process
        /// can end.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                gdbServer.Stop();
                cpu.Kill();
            }
            base.Dispose(disposing);
        }
    }
}
