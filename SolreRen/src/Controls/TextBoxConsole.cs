using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

using SolreRen.UtilityClasses;

namespace SolreRen.Controls
{
    /// <summary>
    /// A read-only log box that keeps about as many lines as fit its height. It can add timestamps,
    /// copy each entry to a LogFileWriter, and take over Console output.
    /// </summary>
    public class TextBoxConsole : UserControl
    {
        private delegate void NoParms();
        private delegate void dInternalAddLine(string TextLine);

        private const string gNewLine = "\r\n";

        private TextBox gTextBox;

        /// <summary>
        /// Recomputed from the font height in OnResize. It stays 10 until the first resize.
        /// </summary>
        private int gMaxLines;
        private int gLinesAdded; // we need it as we cant count on anything else
        private bool gAddTimeStamp;
        private bool gWriteToFile;
        private LogFileWriter gLogFileWriter;

        private bool gUseConsoleOverride;
        private ConsoleOutputOverride gConsoleOverrider;

        public TextBoxConsole()
        {
            InitializeComponent();

            gMaxLines = 10;
            gAddTimeStamp = false;
            // Word wrap is off so that one added line fills one row, which the line fit in
            // OnResize relies on.
            gTextBox.WordWrap = false;
        }

        private void InitializeComponent()
        {
            this.gTextBox = new TextBox();
            this.SuspendLayout();
            // 
            // gTextBox
            // 
            this.gTextBox.Dock = DockStyle.Fill;
            this.gTextBox.Location = new Point(0, 0);
            this.gTextBox.Name = "g_TextBox";
            this.gTextBox.Size = new Size(504, 20);
            this.gTextBox.TabIndex = 1;
            this.gTextBox.Multiline = true;
            this.gTextBox.ReadOnly = true;
            // 
            // TextBoxConsole
            // 
            this.Controls.Add(this.gTextBox);
            this.Name = "TextBoxConsole";
            this.Size = new Size(504, 224);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// OnResize measures with this property. The inner TextBox takes it as its ambient font, so
        /// the measured height is that of its text; reading the TextBox's own font here would ask
        /// this control back, without end.
        /// </summary>
        public override System.Drawing.Font Font
        {
            get { return base.Font; }
            set { base.Font = value; }
        }

        /// <summary>
        /// Write TimeStamp To the log (Its HH:MM:SS)
        /// </summary>
        /// <remarks>After you have enabled this the TimeStamp
        /// will be added Before the start of the messages</remarks>
        public bool ShowTimeStamp
        {
            get { return gAddTimeStamp; }
            set { gAddTimeStamp = value; }
        }

        public bool LogToFile
        {
            get { return gWriteToFile; }
            set { gWriteToFile = value; }
        }

        public LogFileWriter LogFile
        {
            get { return gLogFileWriter; }
            set { gLogFileWriter = value; }
        }

        /// <summary>
        /// let the console redirect Console.Write function calles so they get sensored here
        /// </summary>
        public bool ConsoleOverride
        {
            get { return gUseConsoleOverride; }
            set
            {
                // Each true creates a new writer and calls Console.SetOut. Setting false closes
                // the writer and gives the console back its standard output.
                if (value == true)
                {
                    gUseConsoleOverride = true;
                    gConsoleOverrider = new ConsoleOutputOverride();
                    gConsoleOverrider.cbWrite = new ConsoleOutputOverride.ParmString(AddText);
                    gConsoleOverrider.cbWriteLine = new ConsoleOutputOverride.ParmString(AddLine);

                }
                else
                {
                    gUseConsoleOverride = false;
                    if (gConsoleOverrider != null)
                    {
                        gConsoleOverrider.Close();
                        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                    }
                }
            }
        }

        /// <summary>
        /// Close down and release file to make sure it works
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The control disposes LogFile here, so that writer should not be shared with anything
            // that outlives the control. The console is given back first, so that it no longer
            // writes here.
            if (gUseConsoleOverride)
                ConsoleOverride = false;
            base.Dispose(disposing);
            if (gLogFileWriter != null)
            {
                gLogFileWriter.Dispose();
            }
        }

        /// <summary>
        /// Adds Text to the end of the Current Line
        /// </summary>
        /// <remarks>This function is multi-thread safe</remarks>
        /// <param name="NewLine">New Text to add, If none existing it will create a new line</param>
        public void AddText(string NewLine)
        {
            // Cross Thread calls
            if (this.InvokeRequired)
            {
                dInternalAddLine d = new dInternalAddLine(AddText);
                // Invoke blocks the calling thread until the UI thread has added the text.
                this.Invoke(d, new object[] { NewLine });
                return;
            }

            // Make it nice output
            if (gAddTimeStamp == true)
            {
                // Example: "14:05" plus ":" and unpadded seconds gives "14:05:7 - text". The short
                // time format follows the culture.
                NewLine = DateTime.Now.ToShortTimeString() + ":" + DateTime.Now.Second + " - " + NewLine;
            }

            // This is faster for small texts than appendtext
            gTextBox.Text += NewLine;

            // Write Log File
            if (gWriteToFile == true)
            {
                // LogFile must be set whenever LogToFile is true. With the console taken over, the
                // writer's own console copy would come back here without end.
                if (gUseConsoleOverride)
                    gLogFileWriter.WriteToConsole = false;
                gLogFileWriter.Write(NewLine);
            }
        }

        /// <summary>
        /// Adds a new Text line to the end of the Textbox and automaticly removes the top line
        /// </summary>
        /// <remarks>This function is multi-thread safe</remarks>
        /// <param name="NewLine">Text to Add</param>
        public void AddLine(string NewLine)
        {
            // Cross Thread calls
            if (this.InvokeRequired)
            {
                dInternalAddLine d = new dInternalAddLine(AddLine);
                this.Invoke(d, new object[] { NewLine });
                return;
            }

            // Make it nice output
            if (gAddTimeStamp == true)
            {
                NewLine = DateTime.Now.ToShortTimeString() + ":" + DateTime.Now.Second + " - " + NewLine;
            }

            // We cant relly on the text content to gives us the correct information
            // as we want to alow \n's, and these would confuse the output
            gLinesAdded++;

            // Once the count reaches the limit, each call drops one line before adding one. With
            // gMaxLines 10, the box keeps 9 lines.
            if (gLinesAdded >= gMaxLines)
            {
                // Remove Top line
                int Location = gTextBox.Text.IndexOf('\n');
                if (Location != -1)
                {
                    // Removal cuts at the first '\n'. Text added by AddText therefore goes away
                    // with the line that follows it.
                    gTextBox.Text = gTextBox.Text.Remove(0, Location + 1);
                }
            }

            // This is faster for small texts than appendtext
            gTextBox.Text += NewLine + gNewLine;

            // Write Log File
            if (gWriteToFile == true)
            {
                if (gUseConsoleOverride)
                    gLogFileWriter.WriteToConsole = false;
                gLogFileWriter.WriteLine(NewLine);
            }
        }

        /// <summary>
        /// Clear all Info displayed, from the Log
        /// </summary>
        /// <remarks>does NOT clear the log file!
        /// This function is multi-thread safe</remarks>
        public void ClearText()
        {
            // Cross Thread calls
            if (this.InvokeRequired)
            {
                NoParms d = new NoParms(ClearText);
                this.Invoke(d);
                return;
            }

            gTextBox.Text = "";
            // Resets the count so trimming stays in step with the visible lines.
            gLinesAdded = 0;
        }

        /// <summary>
        /// calculated how much lines there is space for in the log
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // Get avrage height of text
            Graphics g = this.CreateGraphics();
            SizeF TextSize = g.MeasureString("abcdefhilklmonpqstøæå012346789", this.Font);
            g.Dispose();
            // The height of the sample string stands for one text line.
            int line_height = (int)TextSize.Height;


            // Calculate nye gMaxLines
            int MaxLinesIn = this.Height / line_height;

            // Removing the old tags could cause problems if someone displayes a log with content
            // but how would you otherwise know that it was the same number as before?
            // it could help knowing that it used to be lets say 5... from then untill it equels 5 it is not fully overwriten...
            if (MaxLinesIn < gMaxLines)
            {
                // When the limit shrinks, the whole box is cleared, because older lines may no
                // longer fit.
                ClearText();
            }
            else
            {
                // make sure we dont flood the log just because we used to have a big one...
                // as we dont know how big it used to be, because it could increese, all we know it can decrease
                if (gLinesAdded > MaxLinesIn)
                {
                    // Caps the count at the old limit, which is at most the new one, so trimming
                    // starts again once the count reaches the new limit.
                    gLinesAdded = gMaxLines;
                }
            }

            gMaxLines = MaxLinesIn;
        }
    }
}
