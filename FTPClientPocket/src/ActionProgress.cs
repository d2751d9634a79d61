using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FTP_Library;
using SolreRen.UtilityClasses;
using System.Collections;

namespace FTP_Client_Pocket
{
    /// <summary>
    /// Runs a queue of transfers one file at a time. Files must be added with AddFile before the
    /// form loads. On Load the needed folders are created first and then the first file starts.
    /// Each completion callback starts the next file until the queue is empty.
    /// </summary>
    public class ActionProgress : Form
    {
        #region private struct
        /// <summary>
        /// A simpel structure for storing files for upload or download together with their size
        /// </summary>
        private struct stFileList
        {
            public string ShortName;
            /// <summary>
            /// RemoteName and LocalName are full paths built in AddFile, one kept as given and the
            /// other mapped onto the destination's current directory.
            /// </summary>
            public string RemoteName;
            public string LocalName;
            public string FileSizeString;
            public long FileSize;
        }
        #endregion

        #region controls
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu miMainMenu;
        private System.Windows.Forms.Panel pProgress;
        private System.Windows.Forms.Label lFileName;
        private System.Windows.Forms.Label lFileSizeText;
        private System.Windows.Forms.Label lFileSize;
        private System.Windows.Forms.Label lFileNameText;
        private System.Windows.Forms.ProgressBar pbCurFile;
        private System.Windows.Forms.Label lCurrentSpeed;
        private System.Windows.Forms.Label lCurrentSpeedText;
        private System.Windows.Forms.MenuItem miCancel;
        private System.Windows.Forms.Label lTotalSize;
        private System.Windows.Forms.ProgressBar pbTotalSize;
        private System.Windows.Forms.Label lTotalTimeLeftText;
        private System.Windows.Forms.Label lTotalTimeLeft;
        private System.Windows.Forms.Panel pMultiFile;
        private System.Windows.Forms.Panel pSingelFileStatus;
        private SolreRen.Controls.TextBoxConsole tbConsole;
        #endregion

        #region private variables
        /// <summary>
        /// true if this is a download  action, false if this is an upload action
        /// </summary>
        private Boolean gIsDownload;

        /// <summary>
        /// A list of all files to download or upliad and thir shortname 
        /// </summary>
        private ArrayList gListFiles;

        /// <summary>
        /// A list of all folders needed
        /// </summary>
        private List<string> gListFolders;

        /// <summary>
        /// Pointer for the current file about to be downloaded or uploaded
        /// </summary>
        private int gCurrentJobIndex;

        /// <summary>
        /// A refernece to the FTP object for actiing on the server
        /// </summary>
        private FTPClient gFTPClient;

        /// <summary>
        /// An object for calculating the timeleft
        /// </summary>
        private TimeLeft gTotalTimeLeft;

        /// <summary>
        /// A reference to the new wrapper around System.IO for  manipulating the local files
        /// </summary>
        private LocalSystemWrapper gLocalSystem;

        /// <summary>
        /// True when thereds active rightnow
        /// </summary>
        private Boolean gIsWorking;

        /// <summary>
        /// Tells if the copy was copleted rightly
        /// </summary>
        private Boolean gWasActionCompleteedSuccfully;

        /// <summary>
        /// True once any file of the action has failed
        /// </summary>
        private Boolean gAFileFailed;

        /// <summary>
        /// perform multifile action
        /// </summary>
        private Boolean gMultiFileAction;


        /// <summary>
        /// Bytes of the current file already counted into gTotalProgress. It is reset to 0 when
        /// each file starts.
        /// </summary>
        private long gLastFilePos;
        /// <summary>
        /// Sum of all FileSize values. It is only computed when two or more files are queued.
        /// </summary>
        private long gTotalFullSize;
        private long gTotalProgress;

        /// <summary>
        /// A delagate for invoking the progress Method
        /// </summary>
        /// <param name="CurPos">The current position of progress</param>
        /// <param name="FullSize">The full size of the progressbar</param>
        private delegate void ProgressReport(long CurPos, long FullSize);
        #endregion
    
        #region constructor /Dispose
        /// <summary>
        /// Constructs a new form and sets all variabels etc
        /// </summary>
        /// <param name="_FTPClient">A reference to the FTP object for action on the server</param>
        /// <param name="_LocalSystem">A reference to the new wrapper around System.IO for  manipulating the local files</param>
        /// <param name="IsDownload">true for a download, false for an upload</param>
        public ActionProgress(FTPClient _FTPClient, LocalSystemWrapper _LocalSystem,Boolean IsDownload)
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();

            gIsDownload = IsDownload;
            gListFiles = new ArrayList();
            gListFolders = new List<string>();
            gFTPClient = _FTPClient;
            gLocalSystem = _LocalSystem;
            gCurrentJobIndex = 0;
            gIsWorking = false;
            gWasActionCompleteedSuccfully = false;
            lCurrentSpeedText.Text = "";

            tbConsole.Font = new Font("Arial", 7F, FontStyle.Regular); // select font

            gFTPClient.ProgressReportDelay = 250;
            // These handlers sit on a client passed in from outside, so they are removed again in
            // ActionProgress_Closing.
            gFTPClient.cbFileProgress += new FileProgress(cbProgress);
            // Assigned rather than added, so it replaces any completion handler already set on the
            // client.
            gFTPClient.cbFileUploadOrDownloadDone = new FileUploadOrDownloadDone(cbFileUploadOrDownloadDone);
            gFTPClient.cbConsolePrint += new FTPConsolePrint(cbConsole);
            Load += new EventHandler(ActionProgress_Load);
            Closing += new CancelEventHandler(ActionProgress_Closing);

        }

        /// <summary>
        /// Cleans up all resources used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.miMainMenu = new System.Windows.Forms.MainMenu();
            this.miCancel = new System.Windows.Forms.MenuItem();
            this.pProgress = new System.Windows.Forms.Panel();
            this.pMultiFile = new System.Windows.Forms.Panel();
            this.lTotalTimeLeftText = new System.Windows.Forms.Label();
            this.lTotalSize = new System.Windows.Forms.Label();
            this.pbTotalSize = new System.Windows.Forms.ProgressBar();
            this.lTotalTimeLeft = new System.Windows.Forms.Label();
            this.pSingelFileStatus = new System.Windows.Forms.Panel();
            this.lFileName = new System.Windows.Forms.Label();
            this.lCurrentSpeedText = new System.Windows.Forms.Label();
            this.lFileNameText = new System.Windows.Forms.Label();
            this.lCurrentSpeed = new System.Windows.Forms.Label();
            this.lFileSize = new System.Windows.Forms.Label();
            this.pbCurFile = new System.Windows.Forms.ProgressBar();
            this.lFileSizeText = new System.Windows.Forms.Label();
            this.tbConsole = new SolreRen.Controls.TextBoxConsole();
            this.pProgress.SuspendLayout();
            this.pMultiFile.SuspendLayout();
            this.pSingelFileStatus.SuspendLayout();
            this.SuspendLayout();

            this.miMainMenu.MenuItems.Add(this.miCancel);

            this.miCancel.Text = "Cancel";
            this.miCancel.Click += new System.EventHandler(this.miCancel_Click);

            this.pProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pProgress.Controls.Add(this.pMultiFile);
            this.pProgress.Controls.Add(this.pSingelFileStatus);
            this.pProgress.Location = new System.Drawing.Point(3, 3);
            this.pProgress.Name = "pProgress";
            this.pProgress.Size = new System.Drawing.Size(234, 158);

            this.pMultiFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pMultiFile.Controls.Add(this.lTotalTimeLeftText);
            this.pMultiFile.Controls.Add(this.lTotalSize);
            this.pMultiFile.Controls.Add(this.pbTotalSize);
            this.pMultiFile.Controls.Add(this.lTotalTimeLeft);
            this.pMultiFile.Location = new System.Drawing.Point(6, 83);
            this.pMultiFile.Name = "pMultiFile";
            this.pMultiFile.Size = new System.Drawing.Size(225, 75);
            this.pMultiFile.Visible = false;

            this.lTotalTimeLeftText.Location = new System.Drawing.Point(65, 25);
            this.lTotalTimeLeftText.Name = "lTotalTimeLeftText";
            this.lTotalTimeLeftText.Size = new System.Drawing.Size(148, 15);

            this.lTotalSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lTotalSize.Location = new System.Drawing.Point(3, 10);
            this.lTotalSize.Name = "lTotalSize";
            this.lTotalSize.Size = new System.Drawing.Size(201, 15);
            this.lTotalSize.Text = "Total Size:";

            this.pbTotalSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.pbTotalSize.Location = new System.Drawing.Point(3, 48);
            this.pbTotalSize.Name = "pbTotalSize";
            this.pbTotalSize.Size = new System.Drawing.Size(216, 20);

            this.lTotalTimeLeft.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lTotalTimeLeft.Location = new System.Drawing.Point(3, 25);
            this.lTotalTimeLeft.Name = "lTotalTimeLeft";
            this.lTotalTimeLeft.Size = new System.Drawing.Size(63, 15);
            this.lTotalTimeLeft.Text = "Timeleft:";

            this.pSingelFileStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pSingelFileStatus.Controls.Add(this.lFileName);
            this.pSingelFileStatus.Controls.Add(this.lCurrentSpeedText);
            this.pSingelFileStatus.Controls.Add(this.lFileNameText);
            this.pSingelFileStatus.Controls.Add(this.lCurrentSpeed);
            this.pSingelFileStatus.Controls.Add(this.lFileSize);
            this.pSingelFileStatus.Controls.Add(this.pbCurFile);
            this.pSingelFileStatus.Controls.Add(this.lFileSizeText);
            this.pSingelFileStatus.Location = new System.Drawing.Point(6, 3);
            this.pSingelFileStatus.Name = "pSingelFileStatus";
            this.pSingelFileStatus.Size = new System.Drawing.Size(222, 75);

            this.lFileName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lFileName.Location = new System.Drawing.Point(3, 3);
            this.lFileName.Name = "lFileName";
            this.lFileName.Size = new System.Drawing.Size(27, 15);
            this.lFileName.Text = "File:";

            this.lCurrentSpeedText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lCurrentSpeedText.Location = new System.Drawing.Point(52, 33);
            this.lCurrentSpeedText.Name = "lCurrentSpeedText";
            this.lCurrentSpeedText.Size = new System.Drawing.Size(164, 15);
            this.lCurrentSpeedText.Text = " 19Kps";

            this.lFileNameText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lFileNameText.Location = new System.Drawing.Point(39, 3);
            this.lFileNameText.Name = "lFileNameText";
            this.lFileNameText.Size = new System.Drawing.Size(177, 15);
            this.lFileNameText.Text = "FakeFile.dat";

            this.lCurrentSpeed.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lCurrentSpeed.Location = new System.Drawing.Point(3, 33);
            this.lCurrentSpeed.Name = "lCurrentSpeed";
            this.lCurrentSpeed.Size = new System.Drawing.Size(43, 15);
            this.lCurrentSpeed.Text = "Speed:";

            this.lFileSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lFileSize.Location = new System.Drawing.Point(3, 18);
            this.lFileSize.Name = "lFileSize";
            this.lFileSize.Size = new System.Drawing.Size(38, 15);
            this.lFileSize.Text = "Size:";

            this.pbCurFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.pbCurFile.Location = new System.Drawing.Point(3, 51);
            this.pbCurFile.Name = "pbCurFile";
            this.pbCurFile.Size = new System.Drawing.Size(213, 20);

            this.lFileSizeText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lFileSizeText.Location = new System.Drawing.Point(47, 18);
            this.lFileSizeText.Name = "lFileSizeText";
            this.lFileSizeText.Size = new System.Drawing.Size(148, 15);
            this.lFileSizeText.Text = "2.1mb";

            this.tbConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbConsole.BackColor = System.Drawing.SystemColors.Window;
            this.tbConsole.Location = new System.Drawing.Point(0, 167);
            this.tbConsole.Name = "tbConsole";
            this.tbConsole.ShowTimeStamp = false;
            this.tbConsole.Size = new System.Drawing.Size(240, 101);
            this.tbConsole.TabIndex = 2;

            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.tbConsole);
            this.Controls.Add(this.pProgress);
            this.Menu = this.miMainMenu;
            this.MinimizeBox = false;
            this.Name = "ActionProgress";
            this.Text = "ActionProgress";
            this.TopMost = true;
            this.pProgress.ResumeLayout(false);
            this.pMultiFile.ResumeLayout(false);
            this.pSingelFileStatus.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Method fro console printouts
        /// </summary>
        /// <param name="Line">Str.</param>
        private void cbConsole(string Line)
        {
            tbConsole.AddLine(Line);
        }

        /// <summary>
        /// Evnet when the for is actually closing, cleans up
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event.</param>
        private void ActionProgress_Closing(object sender, CancelEventArgs e)
        {
            Controls.Clear();
            // True while a file transfer has been started and not reported done. Disconnecting is
            // what stops it.
            if (gIsWorking == true)
            {
                gFTPClient.Disconnect();
            }
            // Cleared so progress reports arriving after close are dropped by cbProgress.
            gIsWorking = false;
            // Removing a new delegate instance works because delegates compare equal by target and
            // method.
            gFTPClient.cbFileProgress -= new FileProgress(cbProgress);
            gFTPClient.cbFileUploadOrDownloadDone -= new FileUploadOrDownloadDone(cbFileUploadOrDownloadDone);
            gFTPClient.cbConsolePrint -= new FTPConsolePrint(cbConsole);
        }


        /// <summary>
        /// Event when the form is done loading
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event.</param>
        private void ActionProgress_Load(object sender, EventArgs e)
        {
            gIsWorking = true;
            // Both early returns leave the form open with nothing running, and CompleteedSuccfully
            // stays false.
            if (gListFiles.Count == 0) return; // nothing to do, just return
            if (gFTPClient.IsConnected == false) return; // return if no connection there
            // With a single file, gMultiFileAction stays false, so the total bar, gTotalFullSize
            // and gTotalTimeLeft are never used.
            if (gListFiles.Count >= 2)
            {
                gMultiFileAction = true;
                pMultiFile.Visible = true;
                gTotalFullSize = 0;
                for (int i = 0; i < gListFiles.Count; ++i)
                {
                    gTotalFullSize = gTotalFullSize + ((stFileList)gListFiles[i]).FileSize;
                }
                lTotalSize.Text = "Total Size: " + UtilFunctions.GetSizeString(gTotalFullSize);
                gTotalTimeLeft = new TimeLeft();
            }
            else
            {
                gMultiFileAction = false;
            }

            string curDir;
            // curDir is the destination base: the local directory for downloads, the remote one
            // for uploads.
            if (gIsDownload == true)
            {
                curDir = gLocalSystem.CurrentDirectory;
            }
            else
            {
                curDir = gFTPClient.CurrentDirectory;
            }

            string m_curString;
            int m_CutOfPos;
            // Collects the folder part of each destination path relative to curDir. Example:
            // curDir "\Temp" and LocalName "\Temp\a\b\f.txt" give "\a\b\f.txt", then "\a\b", then
            // "a\b".
            foreach (stFileList MyFile in gListFiles)
            {
                if (gIsDownload == true)
                {
                    m_curString = MyFile.LocalName;
                }
                else
                {
                    m_curString = MyFile.RemoteName;
                }
                if (m_curString.StartsWith(curDir))
                {
                    m_curString = m_curString.Remove(0, curDir.Length);
                }
                m_CutOfPos = m_curString.LastIndexOf(@"\");
                // A file directly under curDir has its separator at 0, or none, and adds no folder.
                // Any separator past position 0 yields one.
                if (m_CutOfPos > 0)
                {
                    m_curString = m_curString.Substring(0, m_CutOfPos);
                    // The list holds names without a leading separator, so duplicates are checked
                    // both before and after stripping it.
                    if (gListFolders.IndexOf(m_curString) == -1)
                    {
                        if (m_curString.StartsWith(@"\"))
                        {
                            m_curString = m_curString.Remove(0, 1);
                        }
                        if (gListFolders.IndexOf(m_curString) == -1)
                        {
                            gListFolders.Add(m_curString);
                        }
                    }
                }
            }

            // create a list of all my folders and sub folders as compound file names
            int m_tempLen, m_i, m_j;
            string[] m_DirSplit;
            string m_CurString;

            // The count is fixed first so the parent entries appended below are not expanded
            // again. Their own prefixes get added from the longer entry anyway.
            m_tempLen = gListFolders.Count;
            for (m_i = 0; m_i < m_tempLen; ++m_i)
            {
                m_CurString = gListFolders[m_i];
                // split into sub folder
                m_DirSplit = m_CurString.Split('\\');
                // Builds prefixes of 1 up to Length-1 parts. Example: "a\b\c" adds "a" and "a\b",
                // and "a\b\c" is already listed.
                m_j = 1;

                // see if the first one is in the list, add it if not
                if (gListFolders.IndexOf(m_DirSplit[0]) == -1)
                {
                    // strip them off
                    if (m_DirSplit[0].StartsWith(@"\"))
                    {
                        m_DirSplit[0] = m_DirSplit[0].Remove(0, 1);
                    }
                    if (gListFolders.IndexOf(m_DirSplit[0]) == -1)
                    {
                        gListFolders.Add(m_DirSplit[0]);
                    }
                }

                // concatenate the rest, add it if not exists
                while (m_j < m_DirSplit.Length)
                {
                    m_curString = m_DirSplit[0];
                    for (int m_k = 1; m_k < m_j; ++m_k)
                    {
                        m_curString = m_curString + @"\" + m_DirSplit[m_k];
                    }
                    if (gListFolders.IndexOf(m_curString) == -1)
                    {
                        // strip them off
                        if (m_curString.StartsWith(@"\"))
                        {
                            m_curString = m_curString.Remove(0, 1);
                        }
                        if (gListFolders.IndexOf(m_curString) == -1)
                        {
                            gListFolders.Add(m_curString);
                        }
                    }
                    ++m_j;
                }
            }

            // Sorted, each parent comes before its subfolders, so it is made first.
            gListFolders.Sort();
            String m_ToMake;
            if (gIsDownload == true)
            {
                /// Make folders first.
                m_ToMake = "";
                // Folders are made in list order.
                for (int f = 0; f < gListFolders.Count; f++)
                {
                    m_ToMake = gListFolders[f];
                    gLocalSystem.MakeDir(m_ToMake);
                }
            }
            else
            {
                /// Make folders first.
                m_ToMake = "";
                for (int f = 0; f < gListFolders.Count; f++)
                {
                    m_ToMake = gListFolders[f];
                    gFTPClient.MakeDir(m_ToMake);
                }
            }

            // Only the connection state is checked here. A dropped connection during folder
            // creation closes the form with CompleteedSuccfully false.
            if (gFTPClient.IsConnected == false)
            {
                // Make folder command failed!
                gWasActionCompleteedSuccfully = false;
                this.Close();
                return;
            }

            // And the actually download
            if (gIsDownload == true)
            {
                StartDownload();
            }
            else
            {
                StartUpload();
            }
        }



        /// <summary>
        /// Returns true if the action was completed
        /// </summary>
        public Boolean CompleteedSuccfully
        {
            get
            {
                return gWasActionCompleteedSuccfully;
            }
        }
        #region Dealing with progress
        /// <summary>
        /// Cross thread progress updatat.. delegated to invoke method
        /// </summary>
        /// <param name="CurPos">The current position of progress</param>
        /// <param name="FullSize">The full size of the progressbar</param>
        public void cbProgress(long CurPos, long FullSize)
        {
            // Called on the FTP client's thread. Reports are dropped between files and after
            // closing, while gIsWorking is false.
            if (gIsWorking == false) return;
            ProgressReport m_Del = new ProgressReport(InvokedProgress);
            // Invoke blocks the transfer thread until the UI thread has run InvokedProgress.
            this.Invoke(m_Del, new object[] { CurPos, FullSize });
        }

        /// <summary>
        /// Invoked method, updates the display
        /// </summary>
        /// <param name="CurPos">The current position of progress</param>
        /// <param name="FullSize">The full size of the progressbar</param>
        public void InvokedProgress(long CurPos, long FullSize)
        {
            // Percent of the current file, e.g. 512 of 2048 bytes gives 25. FullSize must be
            // non-zero.
            int ProgressBarIndex = Convert.ToInt32((CurPos * 100) / FullSize);
            // Values above 100 are ignored, not clamped.
            if (ProgressBarIndex > 100) return;
            if (gIsWorking == false) return;
            pbCurFile.Value = ProgressBarIndex;
            // gCurrentJobIndex is advanced before a transfer starts, so equal to Count means the
            // last file is running. In multi-file mode its time left is then omitted.
            if ((gMultiFileAction == true) && (gCurrentJobIndex == gListFiles.Count))
            {
                lCurrentSpeedText.Text = gFTPClient.GetSpeedString();
            }
            else
            {
                lCurrentSpeedText.Text = gFTPClient.GetSpeedString() + " (" + gFTPClient.GetTimeleftString() + ")";
            }

            if (gMultiFileAction == true)
            {
                // Adds only the bytes since the previous report, e.g. reports at 300 and 800 add
                // 300 then 500.
                gTotalProgress += CurPos - gLastFilePos;
                gLastFilePos = CurPos;
                ProgressBarIndex = Convert.ToInt32((gTotalProgress * 100) / gTotalFullSize);
                // Early in a batch the total percent rounds to 0, and then the total bar and time
                // left are not updated.
                if (ProgressBarIndex <= 0 || ProgressBarIndex > 100) return;
                gTotalTimeLeft.AddSample(gTotalProgress);
                pbTotalSize.Value = ProgressBarIndex;
                lTotalTimeLeftText.Text = UtilFunctions.GetTimeSpanString(gTotalTimeLeft.GetTimeLeft(gTotalFullSize - gTotalProgress));
            }
        }

        /// <summary>
        /// Notification when a file upload or downlaod have completed, delegate this to invoke method
        /// </summary>
        /// <param name="Succefull">Flag when the copy was successfull or not</param>
        public void cbFileUploadOrDownloadDone(Boolean Succefull)
        {
            // Marshals the completion onto the UI thread.
            FileUploadOrDownloadDone m_Del = new FileUploadOrDownloadDone(InvokedAsyncJobComplete);
            this.Invoke(m_Del, new object[] { Succefull });
        }


        /// <summary>
        /// Invoked message that the Upload or Download has been completed.
        /// </summary>
        /// <param name="Succefull">Flag when the copy was successfull or not</param>
        public void InvokedAsyncJobComplete(Boolean Succefull)
        {
            // Cleared between files so reports from the finished transfer are ignored until the
            // next Start sets it again.
            gIsWorking = false;
            if (Succefull == false)
                gAFileFailed = true;
            // True once the last queued file has finished. A failure on an earlier file does not
            // stop the queue, but makes the result false.
            if (gCurrentJobIndex == gListFiles.Count)
            {
                pbCurFile.Value = pbCurFile.Maximum;
                lCurrentSpeedText.Visible = false;
                gIsWorking = false;
                miCancel.Text = "Done";
                gWasActionCompleteedSuccfully = !gAFileFailed;
                this.Close();
                return;
            }
            if (gIsDownload == true)
            {
                // Start another copy
                StartDownload();
            }
            else
            {
                StartUpload();
            }
        }

        #endregion
        #region Methods for file actions and queue handling


        /// <summary>
        /// Adds a file to the que and sets it's short name
        /// </summary>
        /// <param name="FileName">The File to add</param>
        /// <param name="FileSize">The size of the file</param>
        /// <param name="FileSizeString">The size of the file in a human readable string</param>
        public void AddFile(string FileName, long FileSize, string FileSizeString)
        {
            // Maps the name onto the other side's current directory. Example: remote "\pub", local
            // "\Temp" and download of "\pub\x\f.txt" give local "\Temp\x\f.txt".
            stFileList m_temp;
            m_temp = new stFileList();
            m_temp.ShortName = UtilFunctions.GetFileNameShort(FileName);
            m_temp.FileSizeString = FileSizeString;
            m_temp.FileSize = FileSize;
            if (gIsDownload == true)
            {
                m_temp.RemoteName = CheckFilePath(FileName);
                m_temp.LocalName = CheckFilePath(ReplaceStartOfFile(FileName, gFTPClient.CurrentDirectory, gLocalSystem.CurrentDirectory));
            }
            else
            {
                m_temp.LocalName = CheckFilePath(FileName);
                m_temp.RemoteName = CheckFilePath(ReplaceStartOfFile(FileName, gLocalSystem.CurrentDirectory, gFTPClient.CurrentDirectory));
            }

            gListFiles.Add(m_temp);
        }

        /// <summary>
        /// Replaces the start of a file with another base string and cleans it up to a complete filename
        /// </summary>
        /// <param name="BaseString">The string to manipulate</param>
        /// <param name="WhatToSearchFor">The search string</param>
        /// <param name="WhatToReplaceWith">The replacement string</param>
        /// <returns>The new string</returns>
        private string ReplaceStartOfFile(string BaseString, string WhatToSearchFor, string WhatToReplaceWith)
        {
            // Prefix matching is case-sensitive. A rooted path outside WhatToSearchFor is returned
            // unchanged, and a relative one like "f.txt" becomes "\Temp\f.txt". BaseString must
            // not be empty on that path.
            if (BaseString.StartsWith(WhatToSearchFor))
            {
                BaseString = BaseString.Remove(0, WhatToSearchFor.Length);
                // Every leading separator is stripped so the join below puts exactly one between
                // base and rest.
                while (BaseString.StartsWith(@"\"))
                {
                    BaseString = BaseString.Remove(0, 1);
                }

                if (WhatToReplaceWith.EndsWith(@"\") == false)
                {
                    WhatToReplaceWith = WhatToReplaceWith + @"\";
                }
                BaseString = WhatToReplaceWith + BaseString;
            }
            else
            {
                if (BaseString[0] != '\\')
                {
                    if (WhatToReplaceWith.EndsWith(@"\") == false)
                    {
                        WhatToReplaceWith = WhatToReplaceWith + @"\";
                    }
                    BaseString = WhatToReplaceWith + BaseString;
                }
            }
            return BaseString;
        }




        /// <summary>
        /// Starts the download of the file pointed to by gCurrentJobIndex
        /// </summary>
        private void StartDownload()
        {
            // Set again so cbProgress accepts reports for this file.
            gIsWorking = true;
            this.Text = "Downloading";
            // Reset so the first report of this file counts from zero into the total.
            gLastFilePos = 0;
            stFileList m_Get = (stFileList)gListFiles[gCurrentJobIndex];
            lFileNameText.Text = m_Get.ShortName;
            lFileSizeText.Text = m_Get.FileSizeString;
            pbCurFile.Value = 0;
            // Advanced before the transfer starts. InvokedAsyncJobComplete relies on this to see
            // that the last file has finished.
            ++gCurrentJobIndex;
            // Completion arrives through cbFileUploadOrDownloadDone, which starts the next file.
            gFTPClient.Download(m_Get.RemoteName, m_Get.LocalName);
        }



        /// <summary>
        /// Starts the upload of the file pointed to by gCurrentJobIndex
        /// </summary>
        private void StartUpload()
        {
            gIsWorking = true;
            gLastFilePos = 0;
            this.Text = "Uploading";
            stFileList m_Get = (stFileList)gListFiles[gCurrentJobIndex];

            lFileNameText.Text = m_Get.ShortName;
            lFileSizeText.Text = m_Get.FileSizeString;
            pbCurFile.Value = 0;
            ++gCurrentJobIndex;
            gFTPClient.Upload(m_Get.LocalName, m_Get.RemoteName);
        }

        private void miCancel_Click(object sender, EventArgs e)
        {
            // Closing disconnects the client if a transfer is still running.
            Close();
        }

        /// <summary>
        /// Cuts a leading run of backslashes down to one, e.g. "\\\a" becomes "\\a" and then "\a".
        /// </summary>
        private string CheckFilePath(string FilePath)
        {
            while (FilePath.StartsWith(@"\\"))
            {
                FilePath = FilePath.Remove(0, 1);
            }
            return FilePath;
        }

        #endregion
    }
}
