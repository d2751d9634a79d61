using System;

namespace SolreRen.AutomaticUpdateSystems
{
    /// <summary>
    /// Mini parser for Web Text files
    /// </summary>
    /// <remarks>The files must be in this format
    /// Text:StringValue
    /// Text (separator:) StringValue
    /// StringValue may not include CTRL+N and CTRL+R (NL) witch is the standard newline for files</remarks>
    internal class WebTextFileParser : IDisposable
    {
        /// <summary>
        /// Parallel arrays with one slot per input line. A line without the separator leaves null
        /// in both arrays.
        /// </summary>
        private string[] gItemName;
        private string[] gItemText;

        /// <summary>
        /// Loads in information from a textfile
        /// </summary>
        /// <param name="RawContent">The file to load, in FULL, meaning that the function wont open it</param>
        public WebTextFileParser(string RawContent, char Seperator)
        {
            RawContent = RawContent.Replace("\r", "");

            string[] Lines = RawContent.Split('\n');
            int IsContainMarker = 0;

            gItemName = new string[Lines.Length];
            gItemText = new string[Lines.Length];

            // start
            for (int i = 0; i < Lines.Length; i++)
            {
                // Splits at the first separator only, so "A:b:c" gives the name "A" and the value
                // "b:c".
                IsContainMarker = Lines[i].IndexOf(Seperator);
                if (IsContainMarker != -1)
                {
                    gItemName[i] = Lines[i].Substring(0, IsContainMarker).Trim();
                    gItemText[i] = Lines[i].Substring(IsContainMarker + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Gets a String from the defined Item of Arr Position
        /// </summary>
        /// <param name="ItemName">The item you want to get where it contains</param>
        /// <returns>if success the value, else just returns NULL</returns>
        public string GetItemString(string ItemName)
        {
            // Serch for the correct item
            for (int i = 0; i < gItemName.Length; i++)
            {
                // With duplicate names, the first line wins.
                if (gItemName[i] == ItemName)
                {
                    return gItemText[i];
                }
            }

            return null;
        }

        public int GetItemCount()
        {
            // Counts every line, including lines without a separator.
            return gItemText.Length;
        }

        public void Dispose()
        {
            // Any call after this throws, because the arrays are null.
            gItemName = null;
            gItemText = null;
        }
    }
}
