using System;
using System.Windows.Forms;

namespace Emulator
{
    static class Program
    {
        /// <summary>
        /// "Emulator.exe extract &lt;folder&gt; &lt;out.csv&gt;" checks the saved work in a folder and
        /// exits; with no arguments the main window opens.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "extract")
                return CommandLine.Extract(args[1], args[2]);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
