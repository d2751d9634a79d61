using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FTP_Library
{
    /// <summary>
    /// Turns the text of a LIST reply into stDirItem entries. The first entry is always the ".."
    /// folder. A line that can't be read throws, and the listing callers catch it.
    /// </summary>
    internal static class DirectoryStringParser
    {
        // 12-14-26  06:00PM       <DIR>          Folder name
        // 12-14-26  06:00PM                  123 File name.txt
        private static Regex gWindowsLine = new Regex(@"^(\S+\s+\S+)\s+(<DIR>|\d+)\s+(.+)$");
        // drwxr-xr-x   2 owner    group        4096 Dec 14 18:00 Folder name
        private static Regex gUnixLine = new Regex(@"^([-dl])\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(\S+\s+\S+\s+\S+) (.+)$");

        public static stDirItem[] ParseWindows(string Listing)
        {
            List<stDirItem> Items = NewList();
            foreach (string Line in GetLines(Listing))
            {
                Match m = gWindowsLine.Match(Line);
                if (!m.Success)
                    throw new FormatException("Unreadable listing line: " + Line);
                stDirItem Item = new stDirItem();
                Item.Date = m.Groups[1].Value;
                Item.IsFolder = m.Groups[2].Value == "<DIR>";
                Item.FileSize = Item.IsFolder ? 0 : Int64.Parse(m.Groups[2].Value);
                Item.Name = m.Groups[3].Value;
                Add(Items, Item);
            }
            return Items.ToArray();
        }

        public static stDirItem[] ParseUnixL8(string Listing)
        {
            List<stDirItem> Items = NewList();
            foreach (string Line in GetLines(Listing))
            {
                if (Line.StartsWith("total "))
                    continue;
                Match m = gUnixLine.Match(Line);
                if (!m.Success)
                    throw new FormatException("Unreadable listing line: " + Line);
                stDirItem Item = new stDirItem();
                Item.IsFolder = m.Groups[1].Value == "d";
                Item.FileSize = Item.IsFolder ? 0 : Int64.Parse(m.Groups[2].Value);
                Item.Date = m.Groups[3].Value;
                Item.Name = m.Groups[4].Value;
                // A link is listed as "name -> target"; the name is kept.
                if (m.Groups[1].Value == "l" && Item.Name.Contains(" -> "))
                    Item.Name = Item.Name.Substring(0, Item.Name.IndexOf(" -> "));
                Add(Items, Item);
            }
            return Items.ToArray();
        }

        private static List<stDirItem> NewList()
        {
            List<stDirItem> Items = new List<stDirItem>();
            stDirItem Up = new stDirItem();
            Up.Name = "..";
            Up.IsFolder = true;
            Up.Date = DateTime.Now.ToString();
            Items.Add(Up);
            return Items;
        }

        private static string[] GetLines(string Listing)
        {
            return Listing.Replace("\r", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void Add(List<stDirItem> Items, stDirItem Item)
        {
            // The server's own "." and ".." entries are left out; ".." is already first.
            if (Item.Name != "." && Item.Name != "..")
                Items.Add(Item);
        }
    }
}
