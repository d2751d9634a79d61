/*
 * Runs the main window: it loads the stored sites and settings from the app-data folder, fills the
 * local list at once and the remote list only while a client is connected, and sends each menu
 * command to the local wrapper or the FTP client depending on the tab in front. Choosing a site
 * closes any open session, then builds a fresh client wired to the console and to the error and
 * overwrite callbacks before it connects. Every action ends in RefreshLists, so both lists show
 * the current folders. Disconnect runs on a site change, on the menu and on closing, and adds the
 * session's byte counts to the site's stored totals before the client is dropped.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using FTP_Library;
using FTP_Client_Pocket.UtilityForms;
using SolreRen.AutomaticUpdateSystems;
using SolreRen.UtilityClasses;

namespace FTP_Client_Pocket
{
    /// <summary>
    /// The main window: the remote and the local file list, the FTP console below them, and the
    /// soft-key menus that connect to a site and run the program's dialogs.
    /// </summary>
    public class MainWindow : Form
    {
        #region controls
        private System.Windows.Forms.MainMenu miMainMenu;
        private System.Windows.Forms.MenuItem miSites;
        private System.Windows.Forms.MenuItem miSiteManager;
        private System.Windows.Forms.MenuItem miDisconnect;
        private System.Windows.Forms.MenuItem miMenu;
        private System.Windows.Forms.MenuItem miDownload;
        private System.Windows.Forms.MenuItem miUpload;
        private System.Windows.Forms.MenuItem miCreateFolder;
        private System.Windows.Forms.MenuItem miDelete;
        private System.Windows.Forms.MenuItem miRename;
        private System.Windows.Forms.MenuItem miSettings;
        private System.Windows.Forms.MenuItem miAbout;
        private System.Windows.Forms.MenuItem miExit;
        private System.Windows.Forms.TabControl tcLists;
        private System.Windows.Forms.TabPage tpRemote;
        private System.Windows.Forms.TabPage tpLocal;
        private System.Windows.Forms.ListView lvRemote;
        private System.Windows.Forms.ListView lvLocal;
        private SolreRen.Controls.TextBoxConsole tbConsole;
        #endregion

        #region private variables
        /// <summary>
        /// The vendor folder in the user's application data: the sites file and the crash reports.
        /// </summary>
        private string gAppDataFolder;
        /// <summary>
        /// A new client for each connection, so its DataRecived and DataSent count that session.
        /// </summary>
        private FTPClient gFTPClient;
        private LocalSystemWrapper gLocalSystem;
        private FTPSitesManager.stFTPSite gCurrentSite;
        /// <summary>
        /// YesAll or NoAll once given, for the rest of the transfer.
        /// </summary>
        private QuestionDialogReturn gOverWriteAll;
        private WebUpdateCheck gUpdateCheck;
        #endregion

        /// <summary>
        /// The order matters: controls must exist before the console font is set, and the sites
        /// file must be read before UIScale, the last local folder and the crash-report flag are
        /// used.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Set explicitly, so the console keeps this small font rather than the form font that
            // is scaled below.
            tbConsole.Font = new Font("Arial", 7F, FontStyle.Regular);

            gAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\www.SolreRen.com";
            // CreateDirectory does nothing when the folder already exists, so the sites file
            // always has a folder to be read from and written to.
            Directory.CreateDirectory(gAppDataFolder);
            // Loads FTPSitesManager.List and FTPSitesManager.Settings, the static state that the
            // dialogs and the later WriteFile calls share; WriteFile is later called with no path.
            FTPSitesManager.ReadFile(gAppDataFolder + "\\FTPSites.xml");
            // Example: a 9 point font with UIScale 1.3 becomes 11.7 point. The scale is read only
            // here, which is why a change in Settings waits for a restart.
            Font = new Font(Font.FontFamily, Font.Size * FTPSitesManager.Settings.UIScale, Font.Style);

            // Must exist before the ChangeDir below and before RefreshLists, which always lists
            // the local side.
            gLocalSystem = new LocalSystemWrapper();
            // The stored folder starts at the root "\", where ChangeDir adds the separator itself.
            if (!String.IsNullOrEmpty(FTPSitesManager.Settings.LastLocalFolder))
                gLocalSystem.ChangeDir(FTPSitesManager.Settings.LastLocalFolder.TrimStart('\\'));

            if (FTPSitesManager.Settings.SendCrashReports)
            {
                // Only when crash reports are allowed: the submitter gets the data folder, the
                // assembly name and the version, then starts its background check for old files.
                AppErrorReport.SubmitError SE = new AppErrorReport.SubmitError();
                SE.HostApplicationDataFolder = gAppDataFolder;
                SE.ApplicationName = Assembly.GetExecutingAssembly().GetName().Name;
                SE.ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                SE.BackgroundCheckForOldFiles();
            }

            // The Sites menu and both lists are filled once at start; later changes refill them
            // through BuildSiteMenu and RefreshLists.
            BuildSiteMenu();
            RefreshLists();
            // Every close, including Exit, goes through MainWindow_Closing, which disconnects and
            // saves the local folder.
            Closing += new CancelEventHandler(MainWindow_Closing);
        }

        /// <summary>
        /// Lays out a 240 by 268 client area: the tabs take the top 190 pixels and the console the
        /// last 76 from y 192, auto-scaled from a 96 DPI design. Site Manager and Disconnect are
        /// not put in the Sites menu here; BuildSiteMenu adds them after the site entries.
        /// </summary>
        private void InitializeComponent()
        {
            this.miMainMenu = new System.Windows.Forms.MainMenu();
            this.miSites = new System.Windows.Forms.MenuItem();
            this.miSiteManager = new System.Windows.Forms.MenuItem();
            this.miDisconnect = new System.Windows.Forms.MenuItem();
            this.miMenu = new System.Windows.Forms.MenuItem();
            this.miDownload = new System.Windows.Forms.MenuItem();
            this.miUpload = new System.Windows.Forms.MenuItem();
            this.miCreateFolder = new System.Windows.Forms.MenuItem();
            this.miDelete = new System.Windows.Forms.MenuItem();
            this.miRename = new System.Windows.Forms.MenuItem();
            this.miSettings = new System.Windows.Forms.MenuItem();
            this.miAbout = new System.Windows.Forms.MenuItem();
            this.miExit = new System.Windows.Forms.MenuItem();
            this.tcLists = new System.Windows.Forms.TabControl();
            this.tpRemote = new System.Windows.Forms.TabPage();
            this.tpLocal = new System.Windows.Forms.TabPage();
            this.lvRemote = new System.Windows.Forms.ListView();
            this.lvLocal = new System.Windows.Forms.ListView();
            this.tbConsole = new SolreRen.Controls.TextBoxConsole();
            this.tcLists.SuspendLayout();
            this.SuspendLayout();

            this.miMainMenu.MenuItems.Add(this.miSites);
            this.miMainMenu.MenuItems.Add(this.miMenu);

            this.miSites.Text = "Sites";
            this.miSiteManager.Text = "Site Manager";
            this.miSiteManager.Click += new System.EventHandler(this.miSiteManager_Click);
            this.miDisconnect.Text = "Disconnect";
            this.miDisconnect.Click += new System.EventHandler(this.miDisconnect_Click);

            this.miMenu.MenuItems.Add(this.miDownload);
            this.miMenu.MenuItems.Add(this.miUpload);
            this.miMenu.MenuItems.Add(this.miCreateFolder);
            this.miMenu.MenuItems.Add(this.miDelete);
            this.miMenu.MenuItems.Add(this.miRename);
            this.miMenu.MenuItems.Add(this.miSettings);
            this.miMenu.MenuItems.Add(this.miAbout);
            this.miMenu.MenuItems.Add(this.miExit);
            this.miMenu.Text = "Menu";
            this.miDownload.Text = "Download";
            this.miDownload.Click += new System.EventHandler(this.miDownload_Click);
            this.miUpload.Text = "Upload";
            this.miUpload.Click += new System.EventHandler(this.miUpload_Click);
            this.miCreateFolder.Text = "Create folder";
            this.miCreateFolder.Click += new System.EventHandler(this.miCreateFolder_Click);
            this.miDelete.Text = "Delete";
            this.miDelete.Click += new System.EventHandler(this.miDelete_Click);
            this.miRename.Text = "Rename";
            this.miRename.Click += new System.EventHandler(this.miRename_Click);
            this.miSettings.Text = "Settings";
            this.miSettings.Click += new System.EventHandler(this.miSettings_Click);
            this.miAbout.Text = "About";
            this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
            this.miExit.Text = "Exit";
            this.miExit.Click += new System.EventHandler(this.miExit_Click);

            this.tcLists.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tcLists.Controls.Add(this.tpRemote);
            this.tcLists.Controls.Add(this.tpLocal);
            this.tcLists.Location = new System.Drawing.Point(0, 0);
            this.tcLists.Name = "tcLists";
            this.tcLists.Size = new System.Drawing.Size(240, 190);

            this.tpRemote.Controls.Add(this.lvRemote);
            this.tpRemote.Text = "Remote";
            this.tpLocal.Controls.Add(this.lvLocal);
            this.tpLocal.Text = "Local";

            this.lvRemote.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvRemote.Name = "lvRemote";
            this.lvRemote.ItemActivate += new System.EventHandler(this.lvRemote_ItemActivate);
            this.lvLocal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvLocal.Name = "lvLocal";
            this.lvLocal.ItemActivate += new System.EventHandler(this.lvLocal_ItemActivate);
            foreach (ListView List in new ListView[] { this.lvRemote, this.lvLocal })
            {
                List.View = System.Windows.Forms.View.Details;
                List.FullRowSelect = true;
                List.MultiSelect = false;
                List.HideSelection = false;
                List.Columns.Add("Name", 140, HorizontalAlignment.Left);
                List.Columns.Add("Size", 70, HorizontalAlignment.Right);
            }

            this.tbConsole.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbConsole.Location = new System.Drawing.Point(0, 192);
            this.tbConsole.Name = "tbConsole";
            this.tbConsole.ShowTimeStamp = false;
            this.tbConsole.Size = new System.Drawing.Size(240, 76);

            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tbConsole);
            this.Controls.Add(this.tcLists);
            this.Menu = this.miMainMenu;
            this.Name = "MainWindow";
            this.Text = "FTP Client Pocket";
            this.tcLists.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #region Lists
        /// <summary>
        /// One MenuItemFTPSite a site, then Site Manager and Disconnect.
        /// </summary>
        private void BuildSiteMenu()
        {
            // Cleared first so this can run again after the Site Manager changes the list without
            // leaving duplicate entries.
            miSites.MenuItems.Clear();
            foreach (FTPSitesManager.stFTPSite Site in FTPSitesManager.List)
            {
                MenuItemFTPSite Item = new MenuItemFTPSite();
                Item.Text = Site.Name;
                // The whole site is carried on the item, so miFTPSite_Click gets it from the
                // sender without a lookup by name.
                Item.FTPSite = Site;
                Item.Click += new EventHandler(miFTPSite_Click);
                miSites.MenuItems.Add(Item);
            }
            // The two fixed items are re-added after the separator each time, so they always come
            // last.
            miSites.MenuItems.Add("-");
            miSites.MenuItems.Add(miSiteManager);
            miSites.MenuItems.Add(miDisconnect);
        }

        private void RefreshLists()
        {
            // The local list is always refilled; the remote one is filled only while connected and
            // is emptied otherwise, so no old listing remains after a disconnect.
            FillList(lvLocal, gLocalSystem.GetFileList());
            if (IsConnected())
                FillList(lvRemote, gFTPClient.GetFileList());
            else
                lvRemote.Items.Clear();
        }

        /// <summary>
        /// Each row keeps its stDirItem in Tag, which GetSelected and the ItemActivate handlers
        /// cast back. Folders show &lt;DIR&gt; in place of a size. BeginUpdate and EndUpdate hold
        /// repainting until every row is in.
        /// </summary>
        private void FillList(ListView List, stDirItem[] Items)
        {
            List.BeginUpdate();
            List.Items.Clear();
            foreach (stDirItem Item in Items)
            {
                ListViewItem Row = new ListViewItem(Item.Name);
                Row.SubItems.Add(Item.IsFolder ? "<DIR>" : UtilFunctions.GetSizeString(Item.FileSize));
                Row.Tag = Item;
                List.Items.Add(Row);
            }
            List.EndUpdate();
        }

        private bool IsConnected()
        {
            // gFTPClient is null before the first connection and after Disconnect, so it is
            // checked before IsConnected is read.
            return gFTPClient != null && gFTPClient.IsConnected;
        }

        /// <summary>
        /// The list of the tab in front: the remote one unless the local tab is chosen.
        /// </summary>
        private bool IsLocalSide()
        {
            return tcLists.SelectedTab == tpLocal;
        }

        /// <summary>
        /// The selected entry, its name made a full path; false when none or ".." is selected.
        /// </summary>
        private bool GetSelected(ListView List, string Folder, out stDirItem Item)
        {
            // An out parameter must be set on every path, so a default is given before the early
            // false.
            Item = new stDirItem();
            if (List.SelectedItems.Count == 0 || List.SelectedItems[0].Text == "..")
                return false;
            Item = (stDirItem)List.SelectedItems[0].Tag;
            // Example: folder \Temp and row a.txt give \Temp\a.txt, so callers act on a full path,
            // not on the row text.
            Item.Name = GetFullPath(Folder, Item.Name);
            return true;
        }

        /// <summary>
        /// A one-character folder ("\", or "/" from a server) is the root, as both sides treat it.
        /// </summary>
        private string GetFullPath(string Folder, string Name)
        {
            // Example: \ and a.txt give \a.txt, while \Temp and a.txt give \Temp\a.txt. A
            // backslash is used on both sides, also for remote paths.
            if (Folder.Length == 1)
                return Folder + Name;
            return Folder + "\\" + Name;
        }

        private void lvRemote_ItemActivate(object sender, EventArgs e)
        {
            // ItemActivate comes from a selected row, so SelectedItems[0] is taken as present.
            // Activating a file does nothing; only folders are entered.
            stDirItem Item = (stDirItem)lvRemote.SelectedItems[0].Tag;
            if (!Item.IsFolder)
                return;
            // The row's own name is passed, not the full path that GetSelected builds.
            gFTPClient.ChangeDir(Item.Name);
            RefreshLists();
        }

        private void lvLocal_ItemActivate(object sender, EventArgs e)
        {
            stDirItem Item = (stDirItem)lvLocal.SelectedItems[0].Tag;
            if (!Item.IsFolder)
                return;
            gLocalSystem.ChangeDir(Item.Name);
            RefreshLists();
        }
        #endregion

        #region Connection
        private void miFTPSite_Click(object sender, EventArgs e)
        {
            // Closes any earlier session first, which stores its traffic against the old
            // gCurrentSite before that field is replaced.
            Disconnect();
            gCurrentSite = ((MenuItemFTPSite)sender).FTPSite;
            gFTPClient = new FTPClient();
            gFTPClient.AutomaticBufferSizeAdjustment = FTPSitesManager.Settings.AutoBufferSize;
            // All callbacks are set before Connect, so messages and errors raised while connecting
            // already reach the console and the message box.
            gFTPClient.cbConsolePrint = new FTPConsolePrint(tbConsole.AddLine);
            gFTPClient.cbConnectionError = new FTPConnectionError(cbConnectionError);
            gFTPClient.cbOverWriteFiles = new OverWriteExistingFiles(cbOverWriteFiles);
            gFTPClient.Connect(gCurrentSite.RemoteAddress, gCurrentSite.Port, gCurrentSite.UserName, gCurrentSite.Password);
            // Brings the remote tab to the front so the new listing is what the user sees.
            tcLists.SelectedTab = tpRemote;
            RefreshLists();
        }

        private void miDisconnect_Click(object sender, EventArgs e)
        {
            Disconnect();
            RefreshLists();
        }

        /// <summary>
        /// Adds the session's traffic to the site's totals and saves them.
        /// </summary>
        private void Disconnect()
        {
            if (gFTPClient == null)
                return;
            gFTPClient.Disconnect();
            // The site is looked up again in the shared list. If no equal entry is found, Index is
            // -1 and the session's totals are not stored.
            int Index = FTPSitesManager.List.IndexOf(gCurrentSite);
            if (Index != -1)
            {
                // The entry is read out, its totals are raised and it is stored back by index
                // before the file is written.
                FTPSitesManager.stFTPSite Site = FTPSitesManager.List[Index];
                Site.DataRecived += gFTPClient.DataRecived;
                Site.DataSent += gFTPClient.DataSent;
                FTPSitesManager.List[Index] = Site;
                FTPSitesManager.WriteFile();
            }
            // Null now means not connected for IsConnected, and a second call to Disconnect
            // returns at once.
            gFTPClient = null;
        }

        /// <summary>
        /// May come from a transfer's thread, so the message is shown on the window's own.
        /// </summary>
        private void cbConnectionError(eFTPConnectionErrors Error, string ErrorText)
        {
            // BeginInvoke queues ShowConnectionError on the window's thread and returns without
            // waiting, so the calling thread is never held by the message box.
            BeginInvoke(new FTPConnectionError(ShowConnectionError), new object[] { Error, ErrorText });
        }

        private void ShowConnectionError(eFTPConnectionErrors Error, string ErrorText)
        {
            MessageBox.Show(ErrorText, "Connection error: " + Error);
        }

        /// <summary>
        /// Returns true to overwrite. Only the first name in Files is shown. Example: answering
        /// YesAll on the first clash stores it, and every later clash in the same transfer returns
        /// true without asking, until RunTransfer resets gOverWriteAll.
        /// </summary>
        private bool cbOverWriteFiles(string[] Files)
        {
            if (gOverWriteAll == QuestionDialogReturn.YesAll)
                return true;
            if (gOverWriteAll == QuestionDialogReturn.NoAll)
                return false;
            QuestionDialogReturn Answer = new QuestionDialog("Do you want to overwrite the file " + Files[0], true).ShowDialog();
            if (Answer == QuestionDialogReturn.YesAll || Answer == QuestionDialogReturn.NoAll)
                gOverWriteAll = Answer;
            return Answer == QuestionDialogReturn.Yes || Answer == QuestionDialogReturn.YesAll;
        }
        #endregion

        #region File actions
        private void miDownload_Click(object sender, EventArgs e)
        {
            stDirItem Item;
            // IsConnected is checked first, and || stops there, so CurrentDirectory is never read
            // from a null client.
            if (!IsConnected() || !GetSelected(lvRemote, gFTPClient.CurrentDirectory, out Item))
                return;
            // The client expands a folder into every file below it, so RunTransfer only ever gets
            // files.
            if (Item.IsFolder)
                RunTransfer(gFTPClient.GetAllFilesAndSubDirsList(Item.Name).Files, true);
            else
                RunTransfer(new stDirItem[] { Item }, true);
        }

        private void miUpload_Click(object sender, EventArgs e)
        {
            stDirItem Item;
            // Same path as Download, but the selection comes from the local list and the local
            // wrapper expands folders; a connection is still required.
            if (!IsConnected() || !GetSelected(lvLocal, gLocalSystem.CurrentDirectory, out Item))
                return;
            if (Item.IsFolder)
                RunTransfer(gLocalSystem.GetAllFilesAndSubDirsList(Item.Name).Files, false);
            else
                RunTransfer(new stDirItem[] { Item }, false);
        }

        /// <summary>
        /// ActionProgress maps each file onto the other side's current folder and closes when the
        /// last one is done.
        /// </summary>
        private void RunTransfer(stDirItem[] Files, bool IsDownload)
        {
            // An empty folder gives no files, so no progress dialog is opened.
            if (Files.Length == 0)
                return;
            ActionProgress Progress = new ActionProgress(gFTPClient, gLocalSystem, IsDownload);
            foreach (stDirItem File in Files)
                Progress.AddFile(File.Name, File.FileSize, UtilFunctions.GetSizeString(File.FileSize));
            // Reset before each transfer, so a YesAll or NoAll from an earlier transfer does not
            // carry over.
            gOverWriteAll = QuestionDialogReturn.None;
            Progress.ShowDialog();
            // A form shown with ShowDialog is not disposed when it closes, so it is freed here
            // after the transfer ends.
            Progress.Dispose();
            RefreshLists();
        }

        private void miCreateFolder_Click(object sender, EventArgs e)
        {
            // The remote side needs a connection; the local side always works.
            if (!IsLocalSide() && !IsConnected())
                return;
            CreateFolder Dialog = new CreateFolder();
            Dialog.ShowDialog();
            // Nothing is made unless the dialog reports SuccefullOperation.
            if (!Dialog.SuccefullOperation)
                return;
            // The tab in front is checked again here to choose the side; the name is trimmed of
            // surrounding spaces first.
            if (IsLocalSide())
                gLocalSystem.MakeDir(Dialog.FolderName.Trim());
            else
                gFTPClient.MakeDir(Dialog.FolderName.Trim());
            RefreshLists();
        }

        private void miDelete_Click(object sender, EventArgs e)
        {
            stDirItem Item;
            // Each branch needs its side in front and a row selected. Otherwise nothing is
            // deleted, but the lists are still refreshed.
            if (IsLocalSide() && GetSelected(lvLocal, gLocalSystem.CurrentDirectory, out Item))
            {
                // The local calls report success, so a failure is written to the console; the
                // remote calls have no result to check here.
                if (Item.IsFolder ? !gLocalSystem.RemoveDir(Item.Name) : !gLocalSystem.DeleteFile(Item.Name))
                    tbConsole.AddLine("Could not delete " + Item.Name);
            }
            else if (!IsLocalSide() && IsConnected() && GetSelected(lvRemote, gFTPClient.CurrentDirectory, out Item))
            {
                if (Item.IsFolder)
                    gFTPClient.RemoveDir(Item.Name);
                else
                    gFTPClient.DeleteFile(Item.Name);
            }
            RefreshLists();
        }

        /// <summary>
        /// The new name is asked with the name dialog of Create folder.
        /// </summary>
        private void miRename_Click(object sender, EventArgs e)
        {
            ListView List = IsLocalSide() ? lvLocal : lvRemote;
            // Returns before CurrentDirectory is read, since gFTPClient is null when not
            // connected.
            if (!IsLocalSide() && !IsConnected())
                return;
            string Folder = IsLocalSide() ? gLocalSystem.CurrentDirectory : gFTPClient.CurrentDirectory;
            stDirItem Item;
            if (!GetSelected(List, Folder, out Item))
                return;
            CreateFolder Dialog = new CreateFolder();
            Dialog.Text = "Rename";
            // The dialog starts with the bare row name, while Item.Name already holds the full
            // path.
            Dialog.FolderName = List.SelectedItems[0].Text;
            Dialog.ShowDialog();
            if (!Dialog.SuccefullOperation)
                return;
            // The new name goes into the same folder, e.g. \Temp and b.txt give \Temp\b.txt.
            string NewName = GetFullPath(Folder, Dialog.FolderName.Trim());
            if (IsLocalSide())
            {
                if (!gLocalSystem.MoveFile(Item.Name, NewName))
                    tbConsole.AddLine("Could not rename " + Item.Name + " to " + NewName);
            }
            else
                gFTPClient.RenameFile(Item.Name, NewName);
            RefreshLists();
        }
        #endregion

        #region Dialogs
        private void miSiteManager_Click(object sender, EventArgs e)
        {
            SiteManager Dialog = new SiteManager();
            Dialog.ShowDialog();
            // Nothing is written or rebuilt unless the dialog reports changes; then the shared
            // list is saved and the Sites menu is rebuilt from it.
            if (!Dialog.ListChanges)
                return;
            FTPSitesManager.WriteFile();
            BuildSiteMenu();
        }

        private void miSettings_Click(object sender, EventArgs e)
        {
            Settings Dialog = new Settings();
            Dialog.ShowDialog();
            // Settings only changes FTPSitesManager.Settings and raises SomethingChanged when Save
            // is pressed.
            if (!Dialog.SomethingChanged)
                return;
            FTPSitesManager.WriteFile();
            // Only buffer sizing is applied to a live client. UIScale is read only in the
            // constructor and the crash-report flag only at start.
            if (gFTPClient != null)
                gFTPClient.AutomaticBufferSizeAdjustment = FTPSitesManager.Settings.AutoBufferSize;
        }

        private void miAbout_Click(object sender, EventArgs e)
        {
            AboutDialog Dialog = new AboutDialog(false);
            Dialog.ShowDialog();
            if (!Dialog.DoUpdateCheck)
                return;
            // Kept in a field while the check runs; the result comes back through cbDoneWithCheck.
            gUpdateCheck = new WebUpdateCheck();
            gUpdateCheck.Name = Assembly.GetExecutingAssembly().GetName().Name;
            gUpdateCheck.CurrentVersionNumber = new ExVersion(Assembly.GetExecutingAssembly().GetName().Version, false);
            gUpdateCheck.SkipBetaBellow = FTPSitesManager.Settings.SkipBellow;
            // The app setting holds the update addresses in one string separated by spaces.
            gUpdateCheck.UpdateURLs = ConfigurationManager.AppSettings["UpdateURLs"].Split(' ');
            gUpdateCheck.cbDoneWithCheck = new WebUpdateCheck.DoneWithCheck(cbDoneWithCheck);
            gUpdateCheck.StartUpdateCheck();
        }

        /// <summary>
        /// Comes from the downloader's thread; the answer is shown on the window's own.
        /// </summary>
        private void cbDoneWithCheck(WebUpdateCheck.UpdateCheckDone CurStatus, WebUpdateCheck iWebUpdateCheck)
        {
            BeginInvoke(new WebUpdateCheck.DoneWithCheck(ShowUpdateCheck), new object[] { CurStatus, iWebUpdateCheck });
        }

        /// <summary>
        /// Only a beta can be skipped: SkipBellow is what the next check passes as SkipBetaBellow.
        /// </summary>
        private void ShowUpdateCheck(WebUpdateCheck.UpdateCheckDone CurStatus, WebUpdateCheck iWebUpdateCheck)
        {
            if (CurStatus == WebUpdateCheck.UpdateCheckDone.NoUpdates)
            {
                MessageBox.Show("You have the newest version", "Update check");
                return;
            }
            if (CurStatus == WebUpdateCheck.UpdateCheckDone.ErrorCheckForUpdate)
            {
                MessageBox.Show("The update check failed, try again later", "Update check");
                return;
            }
            // Every status other than the two above is taken as an update. NewBetaExeUpdate picks
            // the beta version and address; any other status picks the stable ones.
            bool IsBeta = CurStatus == WebUpdateCheck.UpdateCheckDone.NewBetaExeUpdate;
            UpdateInformation Info = new UpdateInformation();
            Info.Text = iWebUpdateCheck.Name;
            Info.CurrentVersion = iWebUpdateCheck.CurrentVersionNumber;
            Info.NewVersion = IsBeta ? iWebUpdateCheck.NewBetaVersion : iWebUpdateCheck.NewStableVersion;
            Info.UpdateURL = IsBeta ? iWebUpdateCheck.BetaUpdateURL : iWebUpdateCheck.ReleaseUpdateURL;
            Info.SkipUpdatePosible = IsBeta;
            Info.ShowDialog();
            // Nothing is stored unless the user chose to skip.
            if (!Info.SkipUpdate)
                return;
            FTPSitesManager.Settings.SkipBellow = Info.NewVersion;
            FTPSitesManager.WriteFile();
        }

        private void miExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Runs first so the session's totals are already in the list when the settings are
            // saved.
            Disconnect();
            // Stored with its leading backslash; the constructor trims it before ChangeDir.
            FTPSitesManager.Settings.LastLocalFolder = gLocalSystem.CurrentDirectory;
            FTPSitesManager.WriteFile();
        }
        #endregion
    }
}
