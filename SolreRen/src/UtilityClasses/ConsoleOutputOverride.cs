using System;
using System.IO;
using System.Text;


namespace SolreRen.UtilityClasses
{
    /// <summary>
    /// A TextWriter that hands console text to two callbacks. Console.SetOut replaces the writer
    /// for the whole process, so a newer instance takes over from an older one.
    /// </summary>
    internal class ConsoleOutputOverride : TextWriter
    {
        public delegate void ParmString(string Text);

        private event ParmString eWrite;
        private event ParmString eWriteLine;

        /// <summary>
        /// Create new ConsoleOutput and start OverWriteing Console.write and Console.writeLine()
        /// </summary>
        public ConsoleOutputOverride()
        {
            // Redirect the console output to this writer
            Console.SetOut(this);
        }

        /// <summary>
        /// CallBack for Console.Write events
        /// </summary>
        /// <remarks>This Function is fired when Console.Write is being called</remarks>
        public ParmString cbWrite
        {
            get { return eWrite; }
            set { eWrite = value; }
        }

        /// <summary>
        /// CallBack for Console.WriteLine events
        /// </summary>
        /// <remarks>This Function is fired when Console.WriteLine is being called</remarks>
        public ParmString cbWriteLine
        {
            get { return eWriteLine; }
            set { eWriteLine = value; }
        }

        /// <summary>
        /// This is only reported to callers. The text goes to the callbacks as strings and is never
        /// encoded here.
        /// </summary>
        public override Encoding Encoding
        {
            get { return Encoding.Default; }
        }

        /// <summary>
        /// Pass the text on to the Write callback
        /// </summary>
        /// <param name="value">Message that would have been Written to console show</param>
        public override void Write(string value)
        {
            // cbWrite must be set before anything writes to the console, because invoking a null
            // delegate throws.
            eWrite(value);
        }

        /// <summary>
        /// A single character goes to the Write callback as well
        /// </summary>
        public override void Write(char value)
        {
            eWrite(value.ToString());
        }

        /// <summary>
        /// Pass the text on to the WriteLine callback
        /// </summary>
        /// <param name="value">Message that would have been Written+NewLine to console show</param>
        public override void WriteLine(string value)
        {
            // cbWriteLine must be set before anything writes to the console.
            eWriteLine(value);
        }
    }
}
