using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace Emulator.UserControls
{
    /// <summary>
    /// UserControl which appears like a basic scrolling text console
    /// Note: To avoid high GC rate, the receives data is stored in individual ConsoleLines
    /// which are reused.
    /// </summary>
    public class TextConsole : UserControl
    {
        //Max rows shown in console
        private const int MaxConsoleRows = 500;

        //Max characters per rown
        private static int ColumnWidth = 80;

        //Height of a line of text in points
        private int LineHeight=12;

        //Scrollbar
        private VScrollBar vScrollBar;

        //Used to limit the amount of 'scroll update jitter'
        private bool scrollBarUpdatePending = false;

        //Storage for console text
        private ConsoleLine[] data;

        //Range of values in console currently active, falls between dataStart and dataEnd (may wrap around)
        private int dataEnd = 0;
        /// <summary>
        /// dataEnd is the line currently being written, so the active lines are dataStart through
        /// dataEnd inclusive; with both at 0 there is one empty line.
        /// </summary>
        private int dataStart = 0;

        //Only one incorrect config message is received per sequence of malformed data packets
        private bool lastDataHadIncorrectConfig = false;

        public TextConsole()
        {
            InitializeComponent();
            // All ConsoleLines are allocated once here and only reset afterwards, so receiving
            // data allocates no new line buffers.
            data = new ConsoleLine[MaxConsoleRows];
            for (int i = 0; i < MaxConsoleRows; i++)
                data[i] = new ConsoleLine();
            DoubleBuffered = true;
            Clear();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (data == null)
                return;

            //To avoid scrollbar jutter, as new data is received, we will only update
            //the scroll values when a redraw is requested
            if (scrollBarUpdatePending)
                SetScrollBar();

            //Draw background
            e.Graphics.Clear(Color.Black);

            //Draw console lines
            int y = 0;
            // The scroll value is a row offset from the oldest line; it wraps round the ring, e.g.
            // Value 10 with dataStart 495 starts drawing at row 5.
            int i = vScrollBar.Value + dataStart;
            while (i >= MaxConsoleRows)
                i -= MaxConsoleRows;

            // Stops before dataEnd, so the line still being filled is not drawn until NewLine
            // moves dataEnd past it.
            while (y < Height && i != dataEnd)
            {
                Brush b = Brushes.White;
                // Lines not marked In are drawn in yellow.
                if (!data[i].In)
                    b = Brushes.Yellow;

                e.Graphics.DrawString(data[i].Line, this.Font, b, 0, y);
                y += LineHeight;
                i++;
                if (i >= MaxConsoleRows)
                    i = 0;
            }
        }

        /// <summary>
        /// Removes all console text
        /// </summary>
        public void Clear()
        {
            lastDataHadIncorrectConfig = false;
            dataStart = 0;
            dataEnd = 0;
            // Only the new current line needs resetting; other lines are reset by NewLine as they
            // are reused.
            data[0].LineLen = 0;
            SetScrollBar();
            Invalidate();
        }

        /// <summary>
        /// Updates scroll bar
        /// </summary>
        private void SetScrollBar()
        {
            //viewable rows, at least one, so a console shorter than a line still scrolls to its
            //newest row
            int ViewableRows = Math.Max(1, Height / LineHeight);

            //Total data rows
            int DataRows = 0;
            // Counts rows in the ring; with dataStart 10 and dataEnd 5 there are 500 + 5 - 10 =
            // 495 rows.
            if (dataEnd >= dataStart)
                DataRows = dataEnd - dataStart;
            else
                DataRows = MaxConsoleRows + dataEnd - dataStart;

            // When everything fits, the bar is disabled and held at 0 so OnPaint always starts at
            // the oldest line.
            if (ViewableRows >= DataRows)
            {
                vScrollBar.Enabled = false;
                vScrollBar.Value = 0;
                vScrollBar.Maximum = 1;
                vScrollBar.LargeChange = 1;
            }
            else
            {
                vScrollBar.Enabled = true;
                vScrollBar.LargeChange = ViewableRows;
                vScrollBar.Maximum = DataRows;
                // Scrolls to the newest rows; a ScrollBar can only reach Maximum - LargeChange +
                // 1, so this is the bottom position.
                vScrollBar.Value = vScrollBar.Maximum - ViewableRows + 1;
            }
            scrollBarUpdatePending = false;
        }

        public void DataReceived(byte databyte)
        {
            // Any good byte ends a run of malformed data, so the next malformed packet is reported
            // again.
            lastDataHadIncorrectConfig = false;

            //new line
            if (databyte == (byte)'\n' || data[dataEnd].LineLen >= ColumnWidth)
            {
                NewLine();
            }

            // The newline itself is never stored; a full line wraps first, so LineLen never
            // exceeds ColumnWidth in AppendByte.
            if (databyte != '\n')
            {
                data[dataEnd].AppendByte(databyte);
                data[dataEnd].In = true;
            }

            Invalidate();

        }

        private void NewLine()
        {
            dataEnd++;
            if (dataEnd >= MaxConsoleRows)
                dataEnd = 0;

            // The reused slot may still hold an old line's length, so it is emptied before use.
            data[dataEnd].LineLen = 0;
            //Replacing the oldest line
            if (dataEnd == dataStart)
            {
                dataStart++;
                if (dataStart >= MaxConsoleRows)
                    dataStart = 0;
            }
            // The scroll bar is only recalculated on the next paint, so bursts of lines cause one
            // scroll update.
            scrollBarUpdatePending = true;
        }

        public void IncorrectConfigDataReceived()
        {
            if (lastDataHadIncorrectConfig)
                return;

            lastDataHadIncorrectConfig = true;

            // A partly written line is closed first so the message gets a line of its own.
            if (data[dataEnd].LineLen > 0)
                NewLine();
            data[dataEnd].SetText(true, "<Data received with incorrect format>");
            // Moves on again so following data starts below the message.
            NewLine();
            Invalidate();
            scrollBarUpdatePending = true;
        }

        /// <summary>
        /// Single line of text in console
        /// </summary>
        class ConsoleLine
        {
            public ConsoleLine()
            {
                lineBytes=new byte[ColumnWidth];
            }

            public bool In { get; set; }

            public byte[] LineBytes
            {
                get { return lineBytes; }
            }

            public string Line
            {
                get
                {
                    if (LineLen==0)
                        return "";
                    else
                        return Encoding.ASCII.GetString(LineBytes, 0, LineLen);
                }
            }

            /// <summary>
            /// Number of characters written to this line
            /// </summary>
            public int LineLen { get; set; }

            /// <summary>
            /// Append byte to this console line
            /// </summary>
            public void AppendByte(byte b)
            {
                // The caller must ensure LineLen is below ColumnWidth, otherwise the array index
                // throws.
                LineBytes[LineLen++] = b;
            }

            internal void SetText(bool isin, string txt)
            {
                In = isin;
                byte[] b = Encoding.ASCII.GetBytes(txt);
                int copyCount = b.Length;
                // Longer text is cut to one line; nothing wraps onto the next line.
                if (b.Length > ColumnWidth)
                    copyCount = ColumnWidth;
                Array.Copy(b, LineBytes, copyCount);
                LineLen = copyCount;
            }


            private byte[] lineBytes;

        }

        private void InitializeComponent()
        {
            this.vScrollBar = new System.Windows.Forms.VScrollBar();
            this.SuspendLayout();
            // 
            // vScrollBar
            // 
            this.vScrollBar.Dock = System.Windows.Forms.DockStyle.Right;
            this.vScrollBar.Location = new System.Drawing.Point(300, 0);
            this.vScrollBar.Name = "vScrollBar";
            this.vScrollBar.Size = new System.Drawing.Size(17, 150);
            this.vScrollBar.TabIndex = 0;
            this.vScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.vScrollBar_Scroll);
            // 
            // TextConsole
            // 
            this.Controls.Add(this.vScrollBar);
            this.Name = "TextConsole";
            this.Size = new System.Drawing.Size(317, 150);
            this.ResumeLayout(false);

        }

        private void vScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            Invalidate();
        }
    }
}
