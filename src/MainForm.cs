using System;
using System.Windows.Forms;

namespace Emulator
{
    /// <summary>
    /// The program's main window. It owns the emulated CPU, whose worker runs while the window is
    /// open.
    /// </summary>
    public class MainForm : Form
    {
        private Stm32Cpu cpu;

        public MainForm()
        {
            Text = "STM32F4 Emulator";
            cpu = new Stm32Cpu();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            cpu.RunWorkerAsync();
        }

        /// <summary>
        /// Kills the CPU and its peripheral threads, so the process can end.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                cpu.Kill();
            base.Dispose(disposing);
        }
    }
}
