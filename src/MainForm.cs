using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Emulator.Devices;
using Emulator.Properties;
using Emulator.UserControls;

namespace Emulator
{
    /// <summary>
    /// The program's main window: the board with its LEDs, user button and joystick, the serial
    /// console on USART1, the run controls and the File menu. It owns the emulated CPU, whose
    /// worker and debugger server run while the window is open. Events from the CPU and
    /// peripheral threads reach the controls through BeginInvoke.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The console's line settings: 115200 baud, 8 data bits, no parity, 1 stop bit.
        /// </summary>
        private static readonly UsartConfig terminalConfig = new UsartConfig { BaudRate = 115200, DataBits = 8, Parity = Parity.None, StopBits = 1 };

        private Stm32Cpu cpu;
        private GdbServer gdbServer;

        private TextConsole console;
        private TextBox input;
        private ToolStripStatusLabel status;
        /// <summary>
        /// The Discovery board's LEDs on PD12 to PD15: green, orange, red and blue.
        /// </summary>
        private PictureBox[] leds = new PictureBox[4];
        private Bitmap ledOff = Resources.led_off;
        private Bitmap[] ledOn = { Resources.led_on_green, Resources.led_on_orange, Resources.led_on_red, Resources.led_on_blue };
        private PictureBox button;
        private Bitmap buttonUp = Resources.button_up;
        private Bitmap buttonDown = Resources.button_down;
        private PictureBox joystick;
        private PictureBox knob;
        /// <summary>
        /// The knob's position from 0 to 1: X left to right gives PA1, Y bottom to top PA2.
        /// </summary>
        private double joystickX = 0.5;
        private double joystickY = 0.5;
        private bool dragging;

        public MainForm()
        {
            cpu = new Stm32Cpu();
            gdbServer = new GdbServer(cpu);
            InitializeComponent();

            cpu.StatusChanged += (s, e) => OnUiThread(() => status.Text = e.Message);
            cpu.Peripherals.GpioPinStateChanged += Peripherals_GpioPinStateChanged;
            cpu.Peripherals.UsartDataTransmitted += (s, e) => OnUiThread(() => ShowUsartData(e));
            cpu.Peripherals.SampleAnalogData += SampleAnalogData;
        }

        private void InitializeComponent()
        {
            Text = "STM32F4 Emulator";
            ClientSize = new Size(820, 480);

            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Load ELF...", null, (s, e) => UseFile(new OpenFileDialog { Filter = "ELF files (*.elf)|*.elf|All files (*.*)|*.*" }, cpu.LoadElf));
            file.DropDownItems.Add("&Open work...", null, (s, e) => UseFile(new OpenFileDialog(), OpenWork));
            file.DropDownItems.Add("&Save work...", null, (s, e) => UseFile(new SaveFileDialog(), path => SavedState.Save(path, cpu.GetProgramMemory())));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            var menu = new MenuStrip();
            menu.Items.Add(file);

            var tools = new ToolStrip();
            tools.Items.Add(new ToolStripButton("Run", Resources.play16, (s, e) => cpu.Run()));
            tools.Items.Add(new ToolStripButton("Pause", Resources.pause16, (s, e) => cpu.Suspend()));
            tools.Items.Add(new ToolStripButton("Step", Resources.arrowright16, (s, e) => cpu.Step(1)));
            tools.Items.Add(new ToolStripButton("Reset", Resources.reset16, (s, e) => cpu.Reset()));
            tools.Items.Add(new ToolStripButton("Clear console", Resources.delete16, (s, e) => console.Clear()));

            status = new ToolStripStatusLabel("Ready");
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(status);

            var board = new Panel { Dock = DockStyle.Left, Width = 260 };
            string[] ledNames = { "PD12", "PD13", "PD14", "PD15" };
            for (int i = 0; i < leds.Length; i++)
            {
                leds[i] = new PictureBox { Image = ledOff, SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point(20 + i * 60, 20) };
                board.Controls.Add(leds[i]);
                board.Controls.Add(new Label { Text = ledNames[i], AutoSize = true, Location = new Point(16 + i * 60, 48) });
            }

            button = new PictureBox { Image = buttonUp, SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point(20, 90) };
            button.MouseDown += (s, e) => PressButton(true);
            button.MouseUp += (s, e) => PressButton(false);
            board.Controls.Add(button);
            board.Controls.Add(new Label { Text = "User button (PA0)", AutoSize = true, Location = new Point(80, 110) });

            joystick = new PictureBox { Image = Resources.joystick_base, SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point(20, 170) };
            knob = new PictureBox { Image = Resources.joystick_knob, SizeMode = PictureBoxSizeMode.AutoSize };
            joystick.Controls.Add(knob);
            knob.MouseDown += (s, e) => dragging = true;
            knob.MouseMove += (s, e) => { if (dragging) MoveKnob(joystick.PointToClient(knob.PointToScreen(e.Location))); };
            knob.MouseUp += (s, e) => { dragging = false; MoveKnob(new Point(joystick.Width / 2, joystick.Height / 2)); };
            board.Controls.Add(joystick);
            board.Controls.Add(new Label { Text = "Joystick (X: PA1, Y: PA2)", AutoSize = true, Location = new Point(20, 300) });
            MoveKnob(new Point(joystick.Width / 2, joystick.Height / 2));

            console = new TextConsole { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 8.25f) };
            input = new TextBox { Dock = DockStyle.Bottom };
            input.KeyPress += Input_KeyPress;

            // Docked controls are laid out from the last added, so the fill comes first.
            Controls.Add(console);
            Controls.Add(input);
            Controls.Add(board);
            Controls.Add(statusStrip);
            Controls.Add(tools);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            cpu.RunWorkerAsync();
            gdbServer.Start();
        }

        private void OnUiThread(Action action)
        {
            if (IsHandleCreated)
                BeginInvoke(action);
        }

        /// <summary>
        /// Shows the dialog and hands the chosen file on; a failure is shown in a message box.
        /// </summary>
        private void UseFile(FileDialog dialog, Action<string> use)
        {
            using (dialog)
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    use(dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, dialog.FileName + ": " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Puts the program image of a saved-work file into flash and resets the core.
        /// </summary>
        private void OpenWork(string path)
        {
            byte[] contents = File.ReadAllBytes(path);
            if (contents.Length < 512 * 1024)
                throw new InvalidDataException("the file is too short to be saved work.");
            cpu.SetProgramMemory(contents);
            cpu.Reset();
        }

        private void Peripherals_GpioPinStateChanged(object sender, GpioEventArgs e)
        {
            if (e.Pin.Port != GpioPort.GpioD || e.Pin.Pin < 12 || e.Pin.Pin > 15)
                return;
            int led = e.Pin.Pin - 12;
            OnUiThread(() => leds[led].Image = e.State ? ledOn[led] : ledOff);
        }

        /// <summary>
        /// The button drives PA0 high while it is held down.
        /// </summary>
        private void PressButton(bool down)
        {
            button.Image = down ? buttonDown : buttonUp;
            cpu.Peripherals.SetGpioState(GpioPort.GpioA, 0, down);
        }

        /// <summary>
        /// Puts the knob's centre at the point, kept within the joystick base.
        /// </summary>
        internal void MoveKnob(Point centre)
        {
            int rangeX = joystick.Width - knob.Width;
            int rangeY = joystick.Height - knob.Height;
            int x = Math.Max(0, Math.Min(rangeX, centre.X - knob.Width / 2));
            int y = Math.Max(0, Math.Min(rangeY, centre.Y - knob.Height / 2));
            knob.Location = new Point(x, y);
            joystickX = (double)x / rangeX;
            joystickY = 1 - (double)y / rangeY;
        }

        /// <summary>
        /// Gives the ADC the joystick's level on PA1 and PA2, scaled to the conversion's
        /// resolution and alignment. Left alignment puts the result's top bit in bit 15, or for
        /// 6 bits in bit 7.
        /// </summary>
        internal void SampleAnalogData(object sender, AdcEventArgs e)
        {
            if (e.Pin.Port != GpioPort.GpioA || (e.Pin.Pin != 1 && e.Pin.Pin != 2))
                return;
            double level = e.Pin.Pin == 1 ? joystickX : joystickY;
            int bits = e.Config.ResolutionBits;
            uint value = (uint)Math.Round(level * ((1 << bits) - 1));
            e.Data = e.Config.AlignLeft ? value << ((bits == 6 ? 8 : 16) - bits) : value;
        }

        /// <summary>
        /// Shows a byte sent with the terminal's settings; another setting gives the console's
        /// incorrect format message instead.
        /// </summary>
        internal void ShowUsartData(UsartEventArgs e)
        {
            if (e.UsartConfig.Equals(terminalConfig))
                console.DataReceived(e.Data);
            else
                console.IncorrectConfigDataReceived();
        }

        /// <summary>
        /// Sends each typed character to USART1's RX pin, PA10; Enter sends '\r' and clears the
        /// box.
        /// </summary>
        private void Input_KeyPress(object sender, KeyPressEventArgs e)
        {
            cpu.Peripherals.ReceiveUsartData(GpioPort.GpioA, 10, terminalConfig, (byte)e.KeyChar);
            if (e.KeyChar == '\r')
            {
                input.Clear();
                e.Handled = true;
            }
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
