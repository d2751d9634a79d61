/*
 * Appends log text to one file per day, named from a prefix plus the date, under a base folder.
 * Each Write or WriteLine first checks whether the day has changed or the file failed to open, and
 * in either case tries to open the right file. While no file can be opened, lines go into an
 * in-memory list. A failed open is retried no sooner than three minutes later, and the list is
 * written out once a file opens.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolreRen.UtilityClasses
{
    public class LogFileWriter : IDisposable
    {
        public LogFileWriter(string BasePath, string StartOfFileName)
        {
            this.gBaseFolder = BasePath;
            this.gStartOfFileName = StartOfFileName;
            // No real day equals -1, so the first write always opens a file.
            this.gLastDayOfFileLog = -1;

            if (!Directory.Exists(BasePath))
                Directory.CreateDirectory(BasePath);
        }

        public bool WriteToConsole { get { return this.gWriteToConsole; } set { this.gWriteToConsole = value; } }
        public bool AddTimeStamp { get { return this.gAddTimeStamp; } set { this.gAddTimeStamp = value; } }

        /// <summary>
        /// Setting gFatalError before the buffer is written out sends those WriteLine calls through
        /// UpdateFileName's error path. The stream and the buffer list are then closed and dropped.
        /// </summary>
        public void Dispose()
        {
            gFatalError = true;
            if (this.gFileStream != null)
            {
                if (this.gFileStream.BaseStream.CanWrite)
                    WriteOutLogBuffer();
                this.gFileStream.Flush();
                this.gFileStream.Close();
                this.gFileStream = null;
            }
            if (this.gLogBuffer != null)
            {
                this.gLogBuffer.Clear();
                this.gLogBuffer = null;
            }
        }

        /// <summary>
        /// Writes text without a line break to the file, although the console echo always ends the
        /// line.
        /// </summary>
        public void Write(string NewLine)
        {
            // Only the day of the month is compared, so the first write on the 15th after writes
            // on the 14th switches to a new file name.
            if (this.gLastDayOfFileLog != DateTime.Now.Day || this.gFatalError)
                UpdateFileName();
            // The timestamp uses DateTime's default string form in the current culture.
            if (this.gAddTimeStamp)
                NewLine = DateTime.Now + " - " + NewLine;
            if (this.gWriteToConsole)
                Console.WriteLine(NewLine);

            try
            {
                if (!this.gFatalError && this.gFileStream != null)
                    this.gFileStream.Write(NewLine);
                else
                    this.gLogBuffer.Add(NewLine);
            }
            catch
            {
                // On a write failure the file is reopened and the line retried once; if reopening
                // fails, the line is neither written nor buffered.
                UpdateFileName();
                if (!this.gFatalError && this.gFileStream != null)
                    this.gFileStream.Write(NewLine);
            }
        }
        public void WriteLine(string NewLine)
        {
            if (this.gLastDayOfFileLog != DateTime.Now.Day || this.gFatalError)
                UpdateFileName();
            if (this.gAddTimeStamp)
                NewLine = DateTime.Now + " - " + NewLine;
            if (this.gWriteToConsole)
                Console.WriteLine(NewLine);

            try
            {
                if (!this.gFatalError && this.gFileStream != null)
                    this.gFileStream.WriteLine(NewLine);
                else
                    gLogBuffer.Add(NewLine);
            }
            catch
            {
                UpdateFileName();
                if (!this.gFatalError && this.gFileStream != null)
                    this.gFileStream.WriteLine(NewLine);
            }
        }

        /// <summary>
        /// Replays each buffered entry through WriteLine, so entries that came from Write are
        /// written back as whole lines.
        /// </summary>
        private void WriteOutLogBuffer()
        {
            if (this.gLogBuffer == null || this.gLogBuffer.Count==0)
                return;

            for (int i = 0; i < this.gLogBuffer.Count; i++)
            {
                this.WriteLine(this.gLogBuffer[i]);
            }

            this.gLogBuffer.Clear();
        }

        private void UpdateFileName()
        {
            // Within three minutes of a failed open no retry is made, so lines keep going to the
            // buffer.
            if (this.gFatalError)
            {
                TimeSpan ts = DateTime.Now - this.gFatalErrorTime;
                if (ts.TotalMinutes <= 3)
                    return;
            }

            string FileName;
            // The month and day are not zero-padded, so month 3, day 5 ends the name in "-3-5.txt"
            // after the year.
            FileName = this.gBaseFolder + "\\" + this.gStartOfFileName + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + ".txt";
            try
            {
                if (this.gFileStream != null)
                    this.gFileStream.Close();

                // Opened in append mode, so restarting on the same day continues the existing
                // file. AutoFlush pushes each line to disk as it is written.
                this.gFileStream = new StreamWriter(FileName, true);
                this.gFileStream.AutoFlush = true;
                this.gLastDayOfFileLog = DateTime.Now.Day;
                this.gFatalError = false;

                // The error flag is cleared before this call, so the buffered lines go straight to
                // the newly opened file.
                WriteOutLogBuffer();
            }
            catch
            {
                // The failure time starts the three-minute wait checked at the top of this method.
                this.gFileStream = null;
                this.gFatalError = true;
                gFatalErrorTime = DateTime.Now;
            }
        }

        private string gBaseFolder;
        private string gStartOfFileName;
        private int gLastDayOfFileLog;
        private bool gWriteToConsole;
        private bool gAddTimeStamp;
        private StreamWriter gFileStream;
        private bool gFatalError;
        /// <summary>
        /// Holds lines written while no file is open; WriteOutLogBuffer empties it.
        /// </summary>
        private List<string> gLogBuffer = new List<string>();
        private DateTime gFatalErrorTime;
    }
}
