/*
 * Checks MainForm's handlers for USART bytes and analog sampling by calling them directly, without
 * a running CPU. Lines reads TextConsole's private buffer through reflection, so any rename of its
 * fields or Line property breaks these tests. Sample builds an AdcEventArgs for a PA pin, passes
 * it to SampleAnalogData and returns the value the form filled in after MoveKnob placed the
 * joystick.
 */
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Emulator.UserControls;
using Xunit;

namespace Emulator.Tests
{
    /// <summary>
    /// The main window's wiring between the peripherals' events and the board's controls.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Matches the config used for the first byte; its copy with a lower baud rate counts as a
        /// different format.
        /// </summary>
        static readonly UsartConfig Terminal = new UsartConfig { BaudRate = 115200, DataBits = 8, Parity = Parity.None, StopBits = 1 };

        /// <summary>
        /// The console's lines from the oldest to the one being written.
        /// </summary>
        static string[] Lines(TextConsole console)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var data = (object[])typeof(TextConsole).GetField("data", flags).GetValue(console);
            int end = (int)typeof(TextConsole).GetField("dataEnd", flags).GetValue(console);
            // Take(end + 1) includes the line still being written, which is why the expected lines
            // end with "".
            return data.Take(end + 1).Select(line => (string)line.GetType().GetProperty("Line").GetValue(line)).ToArray();
        }

        [Fact]
        public void UsartBytesOfAnotherConfigShowTheIncorrectFormatMessage()
        {
            using (var form = new MainForm())
            {
                var pin = new McuPin { Port = GpioPort.GpioA, Pin = 9 };
                var slow = Terminal;
                slow.BaudRate = 9600;
                form.ShowUsartData(new UsartEventArgs((byte)'A', pin, Terminal));
                form.ShowUsartData(new UsartEventArgs((byte)'B', pin, slow));
                var console = form.Controls.OfType<TextConsole>().Single();
                // 'A' goes on the current line; a byte in another format adds the message on its
                // own line and starts a new empty one.
                Assert.Equal(new[] { "A", "<Data received with incorrect format>", "" }, Lines(console));
                // A console shorter than one line still paints its newest rows.
                form.Height = 100;
                // Shrinking the form leaves the console less than one line tall, the case the
                // paint call below exercises.
                Assert.True(console.Height < 12);
                form.ShowUsartData(new UsartEventArgs((byte)'\n', pin, Terminal));
                // OnPaint is invoked through reflection on a 100 by 10 bitmap; the test passes if
                // painting throws nothing.
                using (var bitmap = new Bitmap(100, 10))
                using (var graphics = Graphics.FromImage(bitmap))
                    typeof(TextConsole).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(console, new object[] { new PaintEventArgs(graphics, new Rectangle(0, 0, 100, 10)) });
            }
        }

        static uint Sample(MainForm form, int pin, AdcConfig config)
        {
            var e = new AdcEventArgs(new McuPin { Port = GpioPort.GpioA, Pin = pin }, config);
            form.SampleAnalogData(null, e);
            return e.Data;
        }

        [Fact]
        public void JoystickLevelIsScaledToTheAdcConfig()
        {
            // Right-aligned 12-bit results span 0 to 4095; left-aligned 8-bit results are shifted
            // into the top byte of 16 bits.
            var rightAligned12 = new AdcConfig { ResolutionBits = 12 };
            var leftAligned8 = new AdcConfig { ResolutionBits = 8, AlignLeft = true };
            using (var form = new MainForm())
            {
                // Dragged past the bottom right corner: X is full scale, Y is zero.
                form.MoveKnob(new Point(1000, 1000));
                // Full scale at 12 bits is 4095, and at 8 bits left aligned it is 0xFF shifted
                // left by 8, which is 0xFF00.
                Assert.Equal(4095u, Sample(form, 1, rightAligned12));
                Assert.Equal(0u, Sample(form, 2, rightAligned12));
                Assert.Equal(0xFF00u, Sample(form, 1, leftAligned8));
                // The centre is half scale.
                form.MoveKnob(new Point(60, 60));
                // Half of 4096 is 2048 right aligned, and half of 256 is 0x80, which becomes
                // 0x8000 left aligned.
                Assert.Equal(2048u, Sample(form, 2, rightAligned12));
                Assert.Equal(0x8000u, Sample(form, 2, leftAligned8));
            }
        }
    }
}
