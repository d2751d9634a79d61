using System;
using System.Collections.Generic;
using System.Text;

namespace AppErrorReport
{
	/// <summary>
	/// This is our File format object, its simply a "Database" like this:
	/// -----------------
	/// -Name="First" Age="20" Size="3"
	/// -Name="Second" Age="15" Size="3"
	/// -Name="Third" Age="30" Size="3"
	/// -----------------
	/// 
	/// But so only one type of declaration, no comment headers and only 'Xml' attributes
	/// </summary>
    public class SimpleXML : IDisposable
	{
		string	gReturnFailedString;
		char	gSplitterChar;
        char gFakeNewLineChar;
		bool	gAllowNullReturn;

		List<stSXMLLine> gContentList;

		struct stSXMLLine
		{
            public List<stSXMLItem> Items;
		}

   		struct stSXMLItem
        {
			public string Name;
			public int	  NameHash;
			public string Text;
		}

		/// <summary>
		/// Initializes SimpleXML to be empty
		/// </summary>
		public SimpleXML()
		{
			// Lines are split on '\n'. Item text therefore must never hold a real newline, which
			// is why SetItemString maps it to gFakeNewLineChar.
			gSplitterChar = '\n';
            gFakeNewLineChar = (char)0x0c;
			gReturnFailedString = "";
			gAllowNullReturn = false;

            gContentList = new List<stSXMLLine>();
		}
		
		/// <summary>
		/// Returns how the splitterchar between the lines
		/// </summary>
        public char SplitterChar { get { return gSplitterChar; } }

		/// <summary>
		/// Number of lines in this object
		/// </summary>
        public int Count { get { return gContentList.Count; } }

		/// <summary>
		/// Makes empty class have Null instead of EmptyString as the give return value
		/// </summary>
        public bool AllowNullReturn
        {
            get
            {
                return gAllowNullReturn;
            }
            set
            {
                gAllowNullReturn = value;
                // Switches what lookups return for a missing line or item: null when true, an
                // empty string when false.
                if (gAllowNullReturn)
                    gReturnFailedString = null;
                else
                    gReturnFailedString = "";
            }
        }

        public void Dispose()
        {
            gContentList.Clear();
            gContentList.TrimExcess();
            // After Dispose the list is null, so any further call on this object throws.
            gContentList = null;
        }

		/// <summary>
		/// Loads a string into this SXML object
		/// </summary>
		/// <param name="RawContent">SimpleXml string to load</param>
		public void FromString(string RawContent)
		{
			// ToString ends lines with "\r\n". Dropping '\r' keeps it out of the last value on
			// each line.
			if (gSplitterChar == '\n')
				RawContent = RawContent.Replace("\r", "");
			
			//split
			string[] Lines = RawContent.Split(gSplitterChar);

			for (int i = 0; i < Lines.Length; i++)
			{
				// Lines of five chars or fewer are skipped silently, which also drops the empty
				// piece after the last "\r\n".
				if (Lines[i].Length <= 5)//one letter is One char and tree other chars '="" and then a " so 5 is bare min for a acurad line
					continue;//line dosent contain anything

                int LineIndex = AddLine();//create a line
		
				int j = 0;
				int Start,End;
				while (true)
				{
					//get name "xxxx="
					Start = Lines[i].IndexOf('=',j);
					if (Start == -1)
						break;//no more xmlTags
					// The name runs from the char after the previous closing quote up to '='. It
					// keeps any leading spaces until SetItemString trims it.
					string Name = Lines[i].Substring(j, Start - j);
				
					//Get begining of ItemText xxxx=['"']yyy"
					Start = Lines[i].IndexOf('"',Start);
					if (Start == -1)
						break;//failed
					Start = Start + 1;

					//Get end of itemText xxxx=["']yyy'"', which is Start itself for an empty text
					End = Lines[i].IndexOf('"', Start);
					if (End == -1)
						break;//failed

					// ToString writes a '"' in a text as &quot; and a '&' as &amp;.
					string Text = Lines[i].Substring(Start, End - Start).Replace("&quot;", "\"").Replace("&amp;", "&");

					j = End + 1;

					//add item to collection
					this.SetItemString(LineIndex, Name, Text);
				}
			}
		}

		/// <summary>
		/// Returns object as a string represetation of the object.
		/// Remember after geting string you can chagne the list splitter char.
		/// </summary>
		/// <returns>String filled with items in XML format.</returns>
		public override string ToString()
		{
            StringBuilder Content = new StringBuilder();

			foreach(stSXMLLine CurrLine in gContentList)
			{
                for (int i = 0; i < CurrLine.Items.Count; i++)
					Content.Append(CurrLine.Items[i].Name + "=\"" + CurrLine.Items[i].Text.Replace("&", "&amp;").Replace("\"", "&quot;") + "\"");

                // Every line, even one with no items, ends in "\r\n".
                Content.Append("\r\n");
			}

			return Content.ToString();
		}

		/// <summary>
		/// Gets string value of a items attribute.
		/// </summary>
		/// <param name="LineNumber">Line were item is.</param>
		/// <param name="ItemName">Name of the item</param>
		/// <returns>Items value.</returns>
		public string GetItemString(int LineNumber, string ItemName)
		{
			// A negative LineNumber is not caught here and throws from the list.
			if (LineNumber >= gContentList.Count)
				return gReturnFailedString;

			int ItemHash = ItemName.GetHashCode();

			for (int i = 0; i < gContentList[LineNumber].Items.Count; i++)
			{
				// The hash is compared first as a cheap filter, and the name check confirms the
				// match.
				if (gContentList[LineNumber].Items[i].NameHash == ItemHash &&
                    gContentList[LineNumber].Items[i].Name == ItemName)
                    return gContentList[LineNumber].Items[i].Text.Replace(gFakeNewLineChar, '\n');
			}

			return gReturnFailedString;
		}

		/// <summary>
		/// Sets an items text.
		/// </summary>
		/// <param name="LineNumber">Line number of item.</param>
		/// <param name="ItemName">Item name.</param>
		/// <param name="ItemText">Item text.</param>
		public void SetItemString(int LineNumber, string ItemName, string ItemText)
		{
			// Out-of-range lines are ignored with no error. A null ItemText throws on the next
			// line.
			if (LineNumber >= gContentList.Count)
				return; //return error

			ItemText = ItemText.Replace('\r', ' ');//Brack up lines
            ItemText = ItemText.Replace('\n', gFakeNewLineChar);//Brack up lines

			int ItemHash = ItemName.GetHashCode();

			for (int i = 0; i < gContentList[LineNumber].Items.Count; i++)
			{
				// The lookup uses the untrimmed name while stored names are trimmed, so a padded
				// name adds a second item instead of updating the first.
				if (gContentList[LineNumber].Items[i].NameHash == ItemHash &&
                    gContentList[LineNumber].Items[i].Name == ItemName)
				{
                    // The items are structs, so the copy is changed and then written back.
                    // Changing the list element directly would not compile.
                    stSXMLItem CurrItem = gContentList[LineNumber].Items[i];
					CurrItem.Text = ItemText;
                    gContentList[LineNumber].Items[i] = CurrItem;
					return;
				}
			}

			//create new item
            stSXMLItem MySXMLItem = new stSXMLItem();
			MySXMLItem.Name = ItemName.Trim();//remove any unusefull whitespaces
			MySXMLItem.Text = ItemText;
			MySXMLItem.NameHash = MySXMLItem.Name.GetHashCode();
			gContentList[LineNumber].Items.Add(MySXMLItem);
		}

		/// <summary>
		/// Adds an SXML to this object collection. Returns number of lines
		/// </summary>
		/// <returns>Lines in this content container the object is appended to</returns>
        public int AddLine()
        {
            stSXMLLine MySXMLLine = new stSXMLLine();
            MySXMLLine.Items = new List<stSXMLItem>();
            gContentList.Add(MySXMLLine);
            return (gContentList.Count - 1);
        }

		/// <summary>
		/// Removes a text item from one line.
		/// </summary>
		/// <param name="LineNumber">line to be modified</param>
		/// <param name="ItemName">item to remove</param>
		private void RemoveItem(int LineNumber, string ItemName)
		{
			int ItemHash = ItemName.GetHashCode();
			for (int i = 0; i < gContentList[LineNumber].Items.Count; i++)
			{
                if (gContentList[LineNumber].Items[i].NameHash == ItemHash &&
                    gContentList[LineNumber].Items[i].Name == ItemName)
                {
                    gContentList[LineNumber].Items.RemoveAt(i);
                    break;
                }
            }
		}
	}
}
