/*
 * Wraps the local file system for the FTP client. It tracks a backslash-separated current folder
 * in one field and mirrors it into the process current directory, lists folders and files, and
 * deletes, moves and creates entries. ChangeDir is the only method that moves the tracked folder.
 * GetFileList and MakeDir build on the tracked value, while GetAllFilesAndSubDirsList walks any
 * given folder and then calls ChangeDir to reapply the tracked one. File operations report failure
 * by returning false, except MakeDir, which throws when a file blocks the name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FTP_Client_Pocket
{
    public class LocalSystemWrapper
    {
        /// <summary>
        /// Tracked folder, starting at the root "\". After ChangeDir it has no trailing backslash
        /// unless it is the root itself. The constructor sets it without touching the process
        /// current directory.
        /// </summary>
        private string gCurrentDirectoy;

        public LocalSystemWrapper()
        {
            gCurrentDirectoy = "\\";
        }

        public string CurrentDirectory
        {
            get
            {
                return gCurrentDirectoy;
            }
        }

        /// <summary>
        /// Directory.Delete without the recursive flag removes only empty folders, so a folder with
        /// contents throws and ends up as false, as does any other delete failure.
        /// </summary>
        public bool RemoveDir(string NewDIR)
        {
            if (Directory.Exists(NewDIR) == false)
                return false; //error : dir not found

            try
            {
                Directory.Delete(NewDIR);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ChangeDir(string NewDIR)
        {
            // The root is cleared to empty so the append below yields a single separator: from "\"
            // with "Docs" the result is "\Docs".
            if (gCurrentDirectoy.Length == 1) gCurrentDirectoy = "";

            if (NewDIR == "..")
            {
                if (gCurrentDirectoy.Length == 0)
                {
                    gCurrentDirectoy = "\\";
                }
                else
                {
                    // Keeps everything up to and including the last backslash, so "\Docs\Sub"
                    // becomes "\Docs\", which the trim below turns into "\Docs". From "\Docs" it
                    // leaves "\", which is kept as the root.
                    int iLastSlashPos = gCurrentDirectoy.LastIndexOf("\\") + 1;
                    gCurrentDirectoy = gCurrentDirectoy.Remove(iLastSlashPos, gCurrentDirectoy.Length - iLastSlashPos);
                }
            }
            else
            {
                // A name equal to the whole tracked path is not appended, so passing the current
                // value back, as GetAllFilesAndSubDirsList does, reapplies the same folder instead
                // of nesting it.
                if (gCurrentDirectoy != NewDIR)
                {
                    gCurrentDirectoy += "\\" + NewDIR;
                }
            }

            // Trims one trailing backslash so that names appended later get a single separator.
            if (gCurrentDirectoy.EndsWith("\\") && gCurrentDirectoy.Length != 1)
            {
                gCurrentDirectoy = gCurrentDirectoy.Remove(gCurrentDirectoy.Length - 1, 1);
            }

            try
            {
                if (string.IsNullOrEmpty(gCurrentDirectoy))
                    gCurrentDirectoy = "\\";

                Directory.SetCurrentDirectory(gCurrentDirectoy);
            }
            catch (Exception ex)
            {
                // When the folder cannot be entered, the attempted path goes to the error-report
                // object. Then both the process directory and the tracked field fall back to the
                // root, so they stay in step.
                AppErrorReport.SubmitError SE = new AppErrorReport.SubmitError();
                SE.HostApplicationDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\www.SolreRen.com";
                SE.ApplicationName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                SE.ApplicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                SE.CloseApplicationWhenDone = false;

                if (gCurrentDirectoy == null)
                    SE.AddExeception(ex, "Handled exception: Tried to set local directory to: null");
                else
                    SE.AddExeception(ex, "Handled exception: Tried to set local directory to: '" + gCurrentDirectoy + "'");

                Directory.SetCurrentDirectory("\\");
                gCurrentDirectoy = "\\";
            }
        }

        /// <summary>
        /// Breadth-first walk: lFolders is both the queue and the result, growing while indexer
        /// moves through it. The returned folder list includes the starting folder itself, and
        /// folders or files that cannot be read are skipped silently.
        /// </summary>
        public FTP_Library.stDirFilesAndFolders GetAllFilesAndSubDirsList(string FolderName)
        {
            string org = gCurrentDirectoy;

            // A path starting with two backslashes keeps only one of them.
            if (FolderName.StartsWith(@"\\"))
                FolderName = FolderName.Remove(0, 1);

            int indexer = 0;
            List<DirectoryInfo> lFolders = new List<DirectoryInfo>();
            List<FileInfo> lFiles = new List<FileInfo>();
            FileInfo[] oFileInfo;
            DirectoryInfo[] oDirectories;
            FTP_Library.stDirItem tTmpStruct;

            lFolders.Add(new DirectoryInfo(FolderName));
            while (indexer < lFolders.Count)
            {
                try
                {
                    oDirectories = lFolders[indexer].GetDirectories("*.*");

                    for (int i = 0; i < oDirectories.Length; i++)
                    {
                        lFolders.Add(oDirectories[i]);
                    }
                }
                catch { }
                try
                {
                    oFileInfo = lFolders[indexer].GetFiles("*.*");

                    for (int i = 0; i < oFileInfo.Length; i++)
                    {
                        lFiles.Add(oFileInfo[i]);
                    }
                }
                catch { }
                indexer++;
            }
            FTP_Library.stDirFilesAndFolders TransFoldersAndFiles = new FTP_Library.stDirFilesAndFolders();
            TransFoldersAndFiles.Files = new FTP_Library.stDirItem[lFiles.Count];
            TransFoldersAndFiles.Folders = new FTP_Library.stDirItem[lFolders.Count];
            indexer = 0;

            foreach (FileInfo FI in lFiles)
            {
                tTmpStruct = new FTP_Library.stDirItem();
                tTmpStruct.Date = FI.CreationTime.ToString();
                tTmpStruct.FileSize = FI.Length;
                tTmpStruct.IsFolder = false;
                // Full paths are returned with the platform separator normalised to a backslash.
                // Files carry size and creation time; folders carry only their name and the folder
                // flag.
                tTmpStruct.Name = FI.FullName.Replace(Path.DirectorySeparatorChar, '\\');
                TransFoldersAndFiles.Files[indexer] = tTmpStruct;
                indexer++;
            }
            indexer = 0;
            foreach (DirectoryInfo DI in lFolders)
            {
                tTmpStruct = new FTP_Library.stDirItem();
                tTmpStruct.IsFolder = true;
                tTmpStruct.Name = DI.FullName.Replace(Path.DirectorySeparatorChar, '\\');
                TransFoldersAndFiles.Folders[indexer] = tTmpStruct;
                indexer++;
            }

            // Reapplies the tracked folder as the process current directory; the walk itself never
            // changes the field.
            ChangeDir(org);
            return (TransFoldersAndFiles);
        }

        public FTP_Library.stDirItem[] GetFileList()
        {
            string[] dirs;
            string[] files;
            int i;
            int fdi;
            FTP_Library.stDirItem[] liststr;
            // Reads the tracked folder directly, so it must already name a valid path.
            dirs = Directory.GetDirectories(gCurrentDirectoy);
            files = Directory.GetFiles(gCurrentDirectoy);

            // One extra slot holds the ".." entry at index 0, which carries the current time
            // rather than a real date.
            liststr = new FTP_Library.stDirItem[dirs.Length + files.Length + 1];

            fdi = 0;
            liststr[fdi].FileSize = 0;
            liststr[fdi].IsFolder = true;
            liststr[fdi].Name = "..";
            liststr[fdi].Date = DateTime.Now.ToString();
            fdi++;

            if (dirs.Length > 0)
            {
                // All entries share the same parent, so the prefix length taken from the first one
                // strips the parent from every entry. For "\Docs\a.txt", i is 6 and the name
                // becomes "a.txt".
                i = dirs[0].LastIndexOf(Path.DirectorySeparatorChar) + 1;
                foreach (string dir in dirs)
                {
                    liststr[fdi].FileSize = 0;
                    liststr[fdi].IsFolder = true;
                    liststr[fdi].Name = dir.Remove(0, i);
                    try
                    {
                        // A failed date read leaves Date unset, but the folder is still listed.
                        liststr[fdi].Date = Directory.GetCreationTime(dir).ToString();
                    }
                    catch { }
                    fdi++;
                }
            }
            if (files.Length > 0)
            {
                i = files[0].LastIndexOf(Path.DirectorySeparatorChar) + 1;
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo FI = new FileInfo(file);
                        liststr[fdi].FileSize = FI.Length;
                        liststr[fdi].IsFolder = false;
                        liststr[fdi].Name = file.Remove(0, i);
                        liststr[fdi].Date = FI.CreationTime.ToString();
                        // The slot advances only on success, so a failed file leaves "ERROR" that
                        // the next file overwrites; after the last file it is cut off below.
                        fdi++;
                    }
                    catch
                    {
                        liststr[fdi].Name = "ERROR";
                    }
                }
            }
            // Slots of files that failed are not returned.
            Array.Resize(ref liststr, fdi);
            return (liststr);
        }

        /// <summary>
        /// False when the file is missing or when the delete throws.
        /// </summary>
        public bool DeleteFile(string FileName)
        {
            if (File.Exists(FileName) == false)
                return false; //error: file not found

            try
            {
                File.Delete(FileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// False when the source is missing, the target already exists, or File.Move throws, so an
        /// existing file is never overwritten.
        /// </summary>
        public bool MoveFile(string OrgFileName, string NewFileName)
        {
            if (File.Exists(OrgFileName) == false)
                return false; //error: org file not found

            if (File.Exists(NewFileName))
                return false; //error: new file already exists

            try
            {
                File.Move(OrgFileName, NewFileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void MakeDir(string dirName)
        {
            string org;
            // Joins the name to the tracked folder with no extra separator at the root: "\" gives
            // "\New", and "\Docs" gives "\Docs\New".
            if (gCurrentDirectoy.Length == 1) org = gCurrentDirectoy + dirName;
            else org = gCurrentDirectoy + "\\" + dirName;
            // An existing folder is left as it is with no error, while an existing file of that
            // name throws instead.
            if (Directory.Exists(org)) return;

            if (File.Exists(org)) throw new Exception("A file with that name already exists");

            Directory.CreateDirectory(org);
        }
    }
}
