/*
 * Static helpers shared by the program. They extract file names, validate and parse four-part
 * version strings into Version or ExVersion, and format byte counts, transfer speeds and time
 * spans as short text. They also parse numbers and booleans with a fallback default, open a link
 * in a browser, and delete a file while reporting each kind of failure in a message box. Several
 * formatters depend on GetDoubleString, which cuts a number to two decimals whether the culture
 * uses a point or a comma.
 */
using System;
using System.Windows.Forms;
using SolreRen.AutomaticUpdateSystems;
using System.IO;

namespace SolreRen.UtilityClasses
{
    public static class UtilFunctions
    {

        public static string GetFileNameShort(string FileName)
        {
            string ShortName;
            // LastIndexOf returns -1 when there is no backslash, which makes Pos 0, so the whole
            // name is returned. "C:\dir\a.txt" gives "a.txt", and a trailing backslash gives an
            // empty string.
            int Pos = FileName.LastIndexOf("\\")+1;
            if (Pos > 0)
                ShortName = FileName.Substring(Pos);
            else
                ShortName = FileName;
            return ShortName;
        }

        public static Version GetVersionFromString(string VersionNumber)
        {
            if (!IsValidVersionNumber(VersionNumber))
                return new Version(0, 0, 0, 1);

            return new Version(VersionNumber);
        }

        public static ExVersion GetExVersionFromString(string VersionNumber)
        {
            int SplitPos = VersionNumber.IndexOf(' ');
            if (SplitPos == -1)
                return new ExVersion("0. 0. 0. 1", true);

            string NoSuffix = VersionNumber.Substring(0, SplitPos);
            if (!IsValidVersionNumber(NoSuffix))
                return new ExVersion("0. 0. 0. 1", true);

            string Suffix = VersionNumber.Substring(SplitPos + 1);
            // The suffix is compared case-insensitively, so "Stable" and "STABLE" both give false.
            // Every other suffix gives true.
            if (Suffix.ToLower() == "stable")
                return new ExVersion(NoSuffix, false);
            else
                return new ExVersion(NoSuffix, true);
        }

        /// <summary>
        /// Only accept a 4 numbers with three points seperating them. Example: "3.1.5.3"
        /// </summary>
        public static bool IsValidVersionNumber(string sVersionNumber)
        {
            if (sVersionNumber == null || sVersionNumber.Length <= 4)
                return false;

            string[] Splits;

            //split it in 4
            Splits = sVersionNumber.Split('.');
            if (Splits.Length != 4)
                return false;

            int Part;
            for (int i = 0; i < Splits.Length; i++)
            {
                // An empty part, as in "1..2.3", or one too large for an int is refused as well.
                if (!IsDigitOnly(Splits[i]) || !int.TryParse(Splits[i], out Part))
                    return false;
            }

            return true;
        }

        private static bool IsDigitOnly(string Text)
        {
            foreach (char c in Text)
            {
                if (!Char.IsDigit(c))
                    return false;
            }

            return true;
        }

        public static string GetFileSize(long FileSize)
        {
            double FSize = FileSize;
            string Unit;

            // The tests are strictly greater-than, so 1024 bytes gives "1024 B" and exactly
            // 0x40000000 bytes gives "1024MB". 1536 bytes gives "1.5kB"; only the bytes unit has a
            // leading space.
            if (FSize > 0x40000000)
            {
                FSize = FSize / 0x40000000;
                Unit = "GB";
            }
            else if (FSize > 0x100000)
            {
                FSize = FSize / 0x100000;
                Unit = "MB";
            }
            else if (FSize > 1024)
            {
                FSize = FSize / 1024;
                Unit = "kB";
            }
            else
                Unit = " B";

            string Value = UtilFunctions.GetDoubleString(FSize);

            return Value + Unit;
        }

        public static string GetSizeString(long BytesGotten)
        {
            if (BytesGotten < 1024)
                return (BytesGotten + " Bytes");
            else
            {
                // Kilobytes are cut to a whole number, and megabytes are computed from that whole
                // number. For example, 5000000 gives 4882 Kb, then 4.767 cut to "4.76 Mb".
                long Kb = BytesGotten / 1024;

                if (Kb < 1024)
                    return Kb + " Kb";
                else
                {
                    double Mb = ((double)Kb / 1024);

                    if (Mb < 1024)
                        return string.Format("{0} Mb", GetDoubleString(Mb));
                    else
                    {
                        Mb = Mb / 1024;
                        return string.Format("{0} Gb", GetDoubleString(Mb));
                    }
                }
            }
        }

        /// <summary>
        /// The value is divided by 1024 twice, the megabytes keeping two decimals. For example,
        /// 5000000 gives 4882 and then "4.76 Mb`s".
        /// </summary>
        public static string ConvertToSpeedString(long BytesPrSec)
        {
            string MbPrSecText;

            // Values are compared with 1000 but divided by 1024, so 1000 to 1023 bytes per second
            // gives "0 Kb`s".
            if (BytesPrSec < 1000)
                return (BytesPrSec + " Bytes");

            BytesPrSec /= 1024;
            if (BytesPrSec < 1000)
                return (BytesPrSec + " Kb`s");

            double MbPrSec = (double)BytesPrSec / 1024;

            //Get the decimal data
            MbPrSecText = MbPrSec.ToString();
            // The comma is checked first for cultures that use it as the decimal separator. Here,
            // unlike in GetDoubleString, the separator is kept as it is.
            int pos = MbPrSecText.IndexOf(',');
            if (pos == -1)
                pos = MbPrSecText.IndexOf('.');
            if (pos == -1 || (pos + 2) >= MbPrSecText.Length)
                return (MbPrSecText + " Mb`s");

            // Keeps the separator and two digits, so 4.7675 becomes "4.76".
            return (MbPrSecText.Substring(0, pos + 2 + 1) + " Mb`s");
        }

        public static string GetTimeSpanString(TimeSpan tSpan)
        {
            string Value = "";

            if (tSpan.Days != 0)
                Value = "Days: " + tSpan.Days + " ";
            // Hours are never padded. In the other branch minutes and seconds below 10 get a
            // leading zero, so 1 hour 5 minutes 7 seconds gives "1:05:07".
            if (tSpan.Seconds > 10 && tSpan.Minutes > 10)
                Value = Value + tSpan.Hours + ":" + tSpan.Minutes + ":" + tSpan.Seconds;
            else
            {
                Value = Value + tSpan.Hours + ":";
                if (tSpan.Minutes >= 10)
                    Value = Value + tSpan.Minutes;
                else
                    Value = Value + "0" + tSpan.Minutes;
                if (tSpan.Seconds >= 10)
                    Value = Value + ":" + tSpan.Seconds;
                else
                    Value = Value + ":0" + tSpan.Seconds;
            }

            return Value;
        }

        private static string GetDoubleString(double Value)
        {
            // The value is cut, not rounded, to at most two decimals, and a comma separator
            // becomes a point. For example, 2,3456 gives "2.34", and 3 stays "3".
            string Output = Value.ToString();
            int i;

            i = Output.IndexOf('.');
            if (i == -1)
            {
                //Maybe the . is a ,
                //Convert the "," to "."
                i = Output.IndexOf(',');
                Output = Output.Replace(",", ".");
            }

            if (i == -1)
                return Output;
            if ((i + 3) >= Output.Length)
                return Output;

            return Output.Substring(0, i + 3);
        }

        /// <summary>
        /// Launch failures are caught and ignored, so callers get no signal whether the browser
        /// opened.
        /// </summary>
        public static void StartWebPage(string SiteLink)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo ps = new System.Diagnostics.ProcessStartInfo();
                ps.UseShellExecute = true;
                ps.FileName = "iexplore";
                ps.Arguments = SiteLink;
                System.Diagnostics.Process.Start(ps);
            }
            catch { }
        }

        public static int GetIntFromString(string Value, int DefaultValue)
        {
            if (Value == null || Value.Length == 0)
                return DefaultValue;

            // Only plain digits are accepted, so signs and spaces give the default, as does a digit
            // string too large to fit.
            foreach (char c in Value)
            {
                if (!char.IsDigit(c))
                    return DefaultValue;
            }

            int Result;
            return int.TryParse(Value, out Result) ? Result : DefaultValue;
        }

        public static long GetLongFromString(string Value, int DefaultValue)
        {
            if (Value == null || Value.Length == 0)
                return DefaultValue;

            foreach (char c in Value)
            {
                if (!char.IsDigit(c))
                    return DefaultValue;
            }

            // Only digit strings reach this point. One beyond the range of long makes long.Parse
            // throw, since no fallback is applied here.
            return long.Parse(Value);
        }

        public static float GetFloatFromString(string Value, float DefaultValue)
        {
            if (Value == null || Value.Length == 0)
                return DefaultValue;

            try
            {
                // float.Parse follows the current culture, so whether "1.5" or "1,5" parses
                // depends on the machine settings. Any parse failure gives the default.
                return float.Parse(Value);
            }
            catch
            {
                return DefaultValue;
            }
        }

        /// <summary>
        /// Is looking for "True" and "False" to return at 
        /// </summary>
        public static bool GetBoolFromString(string Value, bool DefaultValue)
        {
            if (Value == null || Value.Length == 0)
                return DefaultValue;
            // The comparison is exact and case-sensitive against "True" and "False", so "true"
            // gives the default.
            if (Value.Equals(bool.TrueString))
                return true;
            if (Value.Equals(bool.FalseString))
                return false;
            return DefaultValue;
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        public static bool DeleteFile(string FileName)
        {
            // Returns true only when the file existed and was deleted. Every other outcome shows a
            // message box titled by the kind of failure and returns false; an IOException, such as
            // the file being in use, gets its own message.
            try
            {
                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                    return true;
                }
                else
                {
                    string title = "File does not exist";
                    string message = "Failed to delete the file because its not there.";
                    MessageBox.Show(message, title);
                    return false;
                }
            }catch(UnauthorizedAccessException ue)
            {
                string title = "Unauthorized Access";
                string message = "You do not have required permission for this operation\r\n Error message:" + ue.Message;
                MessageBox.Show(message, title);
                return false;
            }
            catch (IOException ioe)
            {
                string title = "File in use";
                string message = "The file is in use, please close all programs that could be accessing the file and try again\r\n Error message:" + ioe.Message;
                MessageBox.Show(message, title);
                return false;
            }
            catch (Exception e)
            {
                string title = "unknown problem";
                string message = "A unknown problem happened while trying to delete the file\r\n Error message:" + e.Message;
                MessageBox.Show(message, title);
                return false;
            }
        }
    }
}
