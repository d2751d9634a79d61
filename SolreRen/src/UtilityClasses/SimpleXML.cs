using System;
using System.Text;
using System.Collections.Generic;

namespace SolreRen.UtilityClasses
{
    /// <summary>
    /// Minimal XML reader/saver router class
    /// </summary>
    /// <remarks>SimpleXML will load a XML file and allow you to easily read and write data to it</remarks>
    public class SimpleXML : IDisposable
    {
        #region StructDefinitions
        /// <summary>
        /// Lookups compare NameHash first and then Name, so NameHash must always be the hash of the
        /// stored Name.
        /// </summary>
        struct stSXMLItem
        {
            public string Name;
            /// <summary>
            /// This is computed in memory and never written out. That matters because
            /// string.GetHashCode can differ between runs.
            /// </summary>
            public int NameHash;
            public string Text;
        }

        struct stSXMLLine
        {
            public List<stSXMLItem> Items;
        }
        #endregion

        private string gReturnFailedString;
        private Char gSplitterChar;
        private Char gFakeNewLineChar;
        private bool gAllowNullReturn;

        /// <summary>
        /// Storage of loaded content
        /// </summary>
        private List<stSXMLLine> gContentList;


        /// <summary>
        /// Initialize a SimpleXML Object
        /// </summary>
        public SimpleXML()
        {
            // Each stored line is one text line. Newlines inside values are encoded as form feeds,
            // so they cannot split a line.
            gSplitterChar = '\n';
            gFakeNewLineChar = (Char)12; // form feed is used as a fake new line
            gReturnFailedString = "";
            gAllowNullReturn = false;
            gContentList = new List<stSXMLLine>();
        }

        public char SplitterChar
        {
            get { return gSplitterChar; }
        }

        public int Count
        {
            get { return gContentList.Count; }
        }

        /// <summary>
        /// Return null instead of an empty string when an item is not found
        /// </summary>
        public bool AllowNullReturn
        {
            get { return gAllowNullReturn; }
            set
            {
                gAllowNullReturn = value;
                if (gAllowNullReturn == true)
                {
                    gReturnFailedString = null;
                }
                else
                {
                    gReturnFailedString = "";
                }
            }
        }

        /// <summary>
        /// Destroy all info that has been loaded
        /// </summary>
        public void Dispose()
        {
            // After this, any call on the object throws, because the list is null.
            gContentList.Clear();
            gContentList.TrimExcess();
            gContentList = null;
        }

        /// <summary>
        /// Load File, as String insted of File
        /// </summary>
        /// <param name="RawContent">complete File Content</param>
        /// <returns>
        /// Fills "Contene List"
        /// </returns>
        public void FromString(string RawContent)
        {
            // Removes the '\r' of CRLF files so it cannot end up in the last value of a line.
            if (gSplitterChar == '\n')
            {
                RawContent = RawContent.Replace("\r", "");
            }

            // split up into lines
            string[] ContentLine = RawContent.Split(gSplitterChar);

            // Lines of 3 characters or fewer, too short for an item such as a="", are skipped and
            // get no line index. A blank line between two entries therefore does not shift later
            // line numbers.
            for (int i = 0; i < ContentLine.Length; i++)
            {
                // Check that ther is content on the line
                if (ContentLine[i].Length > 3)
                {
                    // Because we got content get ready for it
                    int LineIndex = AddLine();

                    string Name;
                    string Value;
                    int Temp;
                    int LastOffset = 0;

                    /*
                     *      How stuff works
                     * LastOffset is the last "next start position"
                     * 
                     * On the first run it is 0, meaning you get element 1
                     * it might look like this ITEM_ONE="TEXT HERE"
                     * the ITEM_ONE is found with "temp" and the = and then stored in "name" by substr
                     * temp is the index position where the "=" was found
                     * temp is then set to point at the next (" and the "Text Here" is put in value
                     * lastoffset is set to the position after the second "
                     * 
                     * repeat...
                     */
                    while (true)
                    {
                        // Example: in A="1" B="2", the first pass reads Name "A" and Value "1" and
                        // sets LastOffset to 5. The second pass reads Name " B" and Value "2", and
                        // the name is trimmed only when a new item is stored.
                        Temp = ContentLine[i].IndexOf('=', LastOffset);
                        if (Temp == -1)
                        {
                            // no more left
                            break;
                        }

                        Name = ContentLine[i].Substring(LastOffset, Temp - LastOffset);
                        // early check for possible crash
                        Temp = ContentLine[i].IndexOf('"', Temp);
                        // An '=' without a following opening quote ends this line. Items already
                        // read stay stored.
                        if (Temp == -1)
                        {
                            break; // error free
                        }

                        Temp++;
                        int TempEnd = ContentLine[i].IndexOf('"', Temp);
                        if (TempEnd == -1)
                        {
                            break; // error free
                        }

                        // The value ends at the next quote; ToString writes a '"' in a value as
                        // &quot; and a '&' as &amp;.
                        Value = ContentLine[i].Substring(Temp, TempEnd - Temp).Replace("&quot;", "\"").Replace("&amp;", "&");

                        LastOffset = TempEnd + 1;

                        // set it
                        SetItemString(LineIndex, Name, Value);
                    }
                }
            }


        }

        /// <summary>
        /// Items are written back to back, and each line ends with CRLF. Form feeds stay encoded,
        /// so FromString reads the text back. A line with no items comes back as an empty line and
        /// is dropped on reload.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Ret = new StringBuilder();

            foreach (stSXMLLine CurLine in gContentList)
            {
                for (int i = 0; i < CurLine.Items.Count; i++)
                {
                    Ret.Append(CurLine.Items[i].Name + "=\"" + CurLine.Items[i].Text.Replace("&", "&amp;").Replace("\"", "&quot;") + "\"");
                }
                Ret.Append("\r\n");
            }

            return Ret.ToString();
        }

        /// <summary>
        /// Get a string of the request line/item
        /// </summary>
        /// <param name="LineNumber">Line to scan for in</param>
        /// <param name="ItemName">Item Name to find</param>
        /// <remarks>if item is not found it will return the default return string</remarks>
        /// <returns>string readed from line/item</returns>
        public string GetItemString(int LineNumber, string ItemName)
        {
            
            // A line number at or past Count returns the failed string: empty, or null when
            // AllowNullReturn is set.
            if (LineNumber >= gContentList.Count)
            {
                return gReturnFailedString;
            }

            // Compare items
            int NameHash = ItemName.GetHashCode();

            for (int i = 0; i < gContentList[LineNumber].Items.Count; i++)
            {
                if (gContentList[LineNumber].Items[i].NameHash == NameHash)
                {
                    // check again, hash can clash
                    if (gContentList[LineNumber].Items[i].Name == ItemName)
                    {
                        // New lines are stored as the fake new line char,
                        // turn them back into real new lines
                        return gContentList[LineNumber].Items[i].Text.Replace(gFakeNewLineChar, '\n');
                    }
                }
            }

            return gReturnFailedString; // not found
        }

        /// <summary>
        /// Put a string into a cell
        /// </summary>
        /// <param name="LineNumber">Line to put into</param>
        /// <param name="ItemName">Item name to put into</param>
        /// <param name="ItemText">Content to put into (overwrites the text if the item olready exsist)</param>
        /// <remarks>create and element if it does not exsist</remarks>
        /// <returns>nothing</returns>
        public void SetItemString(int LineNumber, string ItemName, string ItemText)
        {
            
            // Nothing is stored for a line number at or past Count, so call AddLine first.
            if (LineNumber >= gContentList.Count)
            {
                return;
            }

            // make sure that there arnt any illegal tags...
            // we will fix them on read output, in GetItemString
            ItemText = ItemText.Replace('\r', ' ');
            // "a\r\nb" is stored as "a ", a form feed, then "b", and GetItemString returns "a
            // \nb".
            ItemText = ItemText.Replace('\n', gFakeNewLineChar);

            int NameHash = ItemName.GetHashCode();

            // update old
            for (int i = 0; i < gContentList[LineNumber].Items.Count; i++)
            {
                // Compare items
                if (gContentList[LineNumber].Items[i].NameHash == NameHash &&
                    gContentList[LineNumber].Items[i].Name == ItemName)
                {
                    // as its a struct we need to do funny work to get this working
                    stSXMLItem SIL = gContentList[LineNumber].Items[i];
                    SIL.Text = ItemText;
                    gContentList[LineNumber].Items[i] = SIL;
                    return;
                }
            }

            // Add new
            stSXMLItem EIL;
            // Only new names are trimmed. The match above uses ItemName exactly as given.
            EIL.Name = ItemName.Trim();
            EIL.Text = ItemText;
            EIL.NameHash = EIL.Name.GetHashCode();

            gContentList[LineNumber].Items.Add(EIL);
        }

        /// <summary>
        /// Add a new line in the list
        /// </summary>
        /// <returns>int with the line location where the new line was added</returns>
        public int AddLine()
        {
            // The returned index is the one to pass to GetItemString and SetItemString.
            stSXMLLine tmp;
            tmp.Items = new List<stSXMLItem>();
            gContentList.Add(tmp);

            return gContentList.Count - 1;
        }

        /// <summary>
        /// Remove an item from a line
        /// </summary>
        /// <param name="LineNumber">Line where the item is</param>
        /// <param name="ItemName">Name of Item not there contents! name!</param>
        private void RemoveItem(int LineNumber, string ItemName)
        {
            int NameHash = ItemName.GetHashCode();

            for (int i = 0; i < gContentList[LineNumber].Items.Count; i++)
            {
                 // Only the first item with that name is removed.
                 if (gContentList[LineNumber].Items[i].NameHash == NameHash &&
                     gContentList[LineNumber].Items[i].Name == ItemName)
                 {
                     gContentList[LineNumber].Items.RemoveAt(i);
                     break;
                 }
            }
        }
    }
}
