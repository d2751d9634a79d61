/*
 * Drives the FTP_Client_Pocket MainWindow through its menus, lists and dialogs against a local FTP
 * server. The site list, settings and error-report folders are kept under a new XDG_CONFIG_HOME.
 * The constructor writes a sites file with one site, "Test site", pointing at the server, with
 * crash reports off. It fills gRoot and gLocal with small trees and opens the window. Private
 * controls and handlers are reached by name through Servers.Get and Servers.Call, and
 * DialogWatcher answers modal dialogs as they appear, so a click that opens one returns. Dispose
 * closes gWindow, so a test that closes it must call Start again before ending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FTP_Client_Pocket;
using FTP_Client_Pocket.UtilityForms;
using SolreRen.AutomaticUpdateSystems;
using Xunit;

public class MainWindowTests : IDisposable
{
    string gConfig = Servers.NewFolder();
    string gRoot = Servers.NewFolder();
    string gLocal = Servers.NewFolder();
    int gPort = Servers.FreePort();
    Process gServer;
    MainWindow gWindow;

    public MainWindowTests()
    {
        // The app finds its data folder through XDG_CONFIG_HOME, so the sites file and saved
        // reports stay inside gConfig.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", gConfig);
        Directory.CreateDirectory(Path.Combine(gConfig, "www.SolreRen.com"));
        // LastLocalFolder makes the local list open on gLocal, written with backslashes.
        // DataRecived='10' is the total that LoadsAndSavesTheSiteList expects to survive an edit,
        // and SkipBellow is the skipped version that the update test replaces.
        File.WriteAllText(SitesFile(), "<?xml version='1.0' encoding='UTF-8'?><Root><Sites Name='Test site' RemoteAddress='127.0.0.1' Port='" + gPort + "' UserName='user' Password='secret' DataRecived='10' DataSent='0' />"
            + "<AppSettings AutoBufferSize='True' SkipBellow='0.0.0.1 Stable' UIScale='1' SendCrashReports='False' LastLocalFolder='" + gLocal.Replace('/', '\\') + "' /></Root>");
        File.WriteAllText(Path.Combine(gRoot, "remote.txt"), "remote text");
        Directory.CreateDirectory(Path.Combine(gRoot, "sub", "deeper"));
        File.WriteAllText(Path.Combine(gRoot, "sub", "inner.txt"), "inner");
        File.WriteAllText(Path.Combine(gRoot, "sub", "deeper", "x.txt"), "x");
        File.WriteAllText(Path.Combine(gLocal, "local.txt"), "local text");
        Directory.CreateDirectory(Path.Combine(gLocal, "lsub"));
        File.WriteAllText(Path.Combine(gLocal, "lsub", "l.txt"), "l");
        gServer = Servers.StartFtp(gRoot, gPort);
        Start();
    }

    public void Dispose()
    {
        gWindow.Close();
        Servers.Stop(gServer);
        foreach (string Folder in new[] { gConfig, gRoot, gLocal })
            Directory.Delete(Folder, true);
    }

    string SitesFile()
    {
        return Path.Combine(gConfig, "www.SolreRen.com", "FTPSites.xml");
    }

    void Start()
    {
        gWindow = new MainWindow();
        gWindow.Show();
    }

    void Click(object Form, string MenuItem)
    {
        ((MenuItem)Servers.Get(Form, MenuItem)).PerformClick();
    }

    ListView List(string Name)
    {
        return (ListView)Servers.Get(gWindow, Name);
    }

    string[] Names(string ListName)
    {
        return List(ListName).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
    }

    /// <summary>
    /// Tab 1 shows the local list and tab 0 the remote one. Single throws if the name is missing or
    /// appears twice.
    /// </summary>
    void Select(string ListName, string Name)
    {
        ((TabControl)Servers.Get(gWindow, "tcLists")).SelectedIndex = ListName == "lvLocal" ? 1 : 0;
        List(ListName).Items.Cast<ListViewItem>().Single(i => i.Text == Name).Selected = true;
    }

    /// <summary>
    /// The ItemActivate handler acts on the selected item, as a double click does: it enters a
    /// folder or goes up for "..".
    /// </summary>
    void Open(string ListName, string Name)
    {
        Select(ListName, Name);
        Servers.Call(gWindow, ListName + "_ItemActivate", null, EventArgs.Empty);
    }

    /// <summary>
    /// The first entry of the Sites menu is the site from the file. The assert confirms that the
    /// remote listing arrived.
    /// </summary>
    void Connect()
    {
        Menu.MenuItemCollection Sites = ((MenuItem)Servers.Get(gWindow, "miSites")).MenuItems;
        Assert.Equal("Test site", Sites[0].Text);
        Sites[0].PerformClick();
        Assert.Contains("remote.txt", Names("lvRemote"));
    }

    [Fact]
    public void LoadsAndSavesTheSiteList()
    {
        Assert.Equal("Test site", ((MenuItem)Servers.Get(gWindow, "miSites")).MenuItems[0].Text);
        // Answer = Yes confirms the removal of the second site. The final Save, with nothing
        // selected, adds the boxes' values again as another site named "Another". The menu then
        // lists both sites, then a separator and the fixed entries.
        using (new DialogWatcher(f =>
        {
            // An edit keeps the site's traffic totals. Once the selected site is removed, Save
            // adds the values in the boxes as a new site.
            ListBox Sites = (ListBox)Servers.Get(f, "lbSites");
            Sites.SelectedIndex = 0;
            Servers.Call(f, "bSave_Click", null, EventArgs.Empty);
            Servers.Call(f, "bNew_Click", null, EventArgs.Empty);
            ((TextBox)Servers.Get(f, "tbSiteName")).Text = "Another";
            ((TextBox)Servers.Get(f, "tbAddress")).Text = "127.0.0.1";
            ((TextBox)Servers.Get(f, "tbUserName")).Text = "user";
            Servers.Call(f, "bSave_Click", null, EventArgs.Empty);
            Sites.SelectedIndex = 1;
            Servers.Call(f, "bRemove_Click", null, EventArgs.Empty);
            Servers.Call(f, "bSave_Click", null, EventArgs.Empty);
            f.Close();
        }) { Answer = DialogResult.Yes })
            Click(gWindow, "miSiteManager");
        Assert.Equal(new[] { "Test site", "Another", "-", "Site Manager", "Disconnect" }, ((MenuItem)Servers.Get(gWindow, "miSites")).MenuItems.Cast<MenuItem>().Select(m => m.Text));
        Assert.Contains("Name=\"Another\"", File.ReadAllText(SitesFile()));
        // The edit of the first site kept its traffic total of 10 from the file.
        Assert.Equal(10, FTPSitesManager.List[0].DataRecived);
        // The password is not kept as it was entered, and reads back.
        Assert.DoesNotContain("secret", File.ReadAllText(SitesFile()));
        // Reading the file back must give the password as entered, though it was not stored in
        // that form.
        FTPSitesManager.ReadFile(SitesFile());
        Assert.Equal("secret", FTPSitesManager.List.Single(s => s.Name == "Test site").Password);
    }

    [Fact]
    public void ConnectsAndChangesFolderOnBothSides()
    {
        Connect();
        Assert.Equal(new[] { "..", "remote.txt", "sub" }, Names("lvRemote").OrderBy(n => n));
        Open("lvRemote", "sub");
        Assert.Contains("inner.txt", Names("lvRemote"));
        Open("lvRemote", "..");
        Assert.Contains("remote.txt", Names("lvRemote"));

        // The local list also starts with "..", so sorting puts it first.
        Assert.Equal(new[] { "..", "local.txt", "lsub" }, Names("lvLocal").OrderBy(n => n));
        Open("lvLocal", "lsub");
        Assert.Equal(new[] { "..", "l.txt" }, Names("lvLocal"));
    }

    [Fact]
    public void DownloadsAndUploadsFilesAndFolders()
    {
        Directory.CreateDirectory(Path.Combine(gRoot, "d"));
        File.WriteAllText(Path.Combine(gRoot, "d", "y.txt"), "y");
        Directory.CreateDirectory(Path.Combine(gLocal, "nest", "in"));
        File.WriteAllText(Path.Combine(gLocal, "nest", "in", "z.txt"), "z");
        Connect();
        Select("lvRemote", "remote.txt");
        Click(gWindow, "miDownload");
        Assert.Equal("remote text", File.ReadAllText(Path.Combine(gLocal, "remote.txt")));
        Select("lvRemote", "sub");
        // Downloading a folder copies its whole tree, down to deeper\x.txt.
        Click(gWindow, "miDownload");
        Assert.Equal("x", File.ReadAllText(Path.Combine(gLocal, "sub", "deeper", "x.txt")));
        Assert.Equal("inner", File.ReadAllText(Path.Combine(gLocal, "sub", "inner.txt")));
        Select("lvRemote", "d");
        Click(gWindow, "miDownload");
        Assert.Equal("y", File.ReadAllText(Path.Combine(gLocal, "d", "y.txt")));

        Select("lvLocal", "local.txt");
        Click(gWindow, "miUpload");
        Assert.Equal("local text", File.ReadAllText(Path.Combine(gRoot, "local.txt")));
        Select("lvLocal", "lsub");
        // Uploading a folder creates it remotely and refreshes the remote list. "nest" holds only
        // the subfolder in, so nested folders must be created too.
        Click(gWindow, "miUpload");
        Assert.Equal("l", File.ReadAllText(Path.Combine(gRoot, "lsub", "l.txt")));
        Assert.Contains("lsub", Names("lvRemote"));
        Select("lvLocal", "nest");
        Click(gWindow, "miUpload");
        Assert.Equal("z", File.ReadAllText(Path.Combine(gRoot, "nest", "in", "z.txt")));
    }

    [Fact]
    public void ATransferWithAFileNotDoneIsNotCompleted()
    {
        Connect();
        File.WriteAllText(Path.Combine(gLocal, "remote.txt"), "old");
        // The progress dialog is given the window's own client and local system. remote.txt (11
        // bytes) already exists locally, so the question is shown and answered No. sub\inner.txt
        // (5 bytes) is then still fetched, yet the whole run is not counted as successful.
        ActionProgress Progress = new ActionProgress((FTP_Library.FTPClient)Servers.Get(gWindow, "gFTPClient"), (LocalSystemWrapper)Servers.Get(gWindow, "gLocalSystem"), true);
        Progress.AddFile(@"\remote.txt", 11, "11");
        Progress.AddFile(@"\sub\inner.txt", 5, "5");
        using (new DialogWatcher(f =>
        {
            if (f is QuestionDialog)
                Servers.Call(f, "bNo_Click", null, EventArgs.Empty);
        }))
            Progress.ShowDialog();
        Assert.Equal("inner", File.ReadAllText(Path.Combine(gLocal, "sub", "inner.txt")));
        Assert.False(Progress.CompleteedSuccfully);
    }

    [Fact]
    public void AsksBeforeOverwritingAndKeepsYesAllAndNoAll()
    {
        Connect();
        File.WriteAllText(Path.Combine(gLocal, "remote.txt"), "old");
        Directory.CreateDirectory(Path.Combine(gLocal, "sub", "deeper"));
        File.WriteAllText(Path.Combine(gLocal, "sub", "inner.txt"), "old");
        File.WriteAllText(Path.Combine(gLocal, "sub", "deeper", "x.txt"), "old");
        int Asked = 0;
        // Each round resets Asked and expects one question. No keeps remote.txt as "old". NoAll on
        // sub asks once though inner.txt and x.txt both collide, and keeps both. YesAll then asks
        // once and overwrites both.
        foreach (string Answer in new[] { "bNo_Click", "bNoAll_Click", "bYesAll_Click" })
        {
            Asked = 0;
            using (new DialogWatcher(f =>
            {
                if (f is QuestionDialog)
                {
                    Asked++;
                    Servers.Call(f, Answer, null, EventArgs.Empty);
                }
            }))
            {
                Select("lvRemote", Answer == "bNo_Click" ? "remote.txt" : "sub");
                Click(gWindow, "miDownload");
            }
            Assert.Equal(1, Asked);
        }
        Assert.Equal("old", File.ReadAllText(Path.Combine(gLocal, "remote.txt")));
        Assert.Equal("inner", File.ReadAllText(Path.Combine(gLocal, "sub", "inner.txt")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(gLocal, "sub", "deeper", "x.txt")));
    }

    /// <summary>
    /// The CreateFolder dialog serves both for a new folder and for a rename: the name is set and
    /// OK is pressed.
    /// </summary>
    void WithName(string Name, string Menu)
    {
        using (new DialogWatcher(f =>
        {
            ((CreateFolder)f).FolderName = Name;
            Servers.Call(f, "miOk_Click", null, EventArgs.Empty);
        }))
            Click(gWindow, Menu);
    }

    [Fact]
    public void CreatesDeletesAndRenamesOnBothSidesAndTellsALocalFailure()
    {
        Connect();
        foreach (string Side in new[] { "lvLocal", "lvRemote" })
        {
            string Folder = Side == "lvLocal" ? gLocal : gRoot;
            ((TabControl)Servers.Get(gWindow, "tcLists")).SelectedIndex = Side == "lvLocal" ? 1 : 0;
            WithName("made", "miCreateFolder");
            Assert.True(Directory.Exists(Path.Combine(Folder, "made")));
            Assert.Contains("made", Names(Side));
            Select(Side, "made");
            Click(gWindow, "miDelete");
            Assert.False(Directory.Exists(Path.Combine(Folder, "made")));

            string File = Side == "lvLocal" ? "local.txt" : "remote.txt";
            Select(Side, File);
            WithName("renamed.txt", "miRename");
            Assert.True(System.IO.File.Exists(Path.Combine(Folder, "renamed.txt")));
            Select(Side, "renamed.txt");
            Click(gWindow, "miDelete");
            Assert.False(System.IO.File.Exists(Path.Combine(Folder, "renamed.txt")));
            Assert.DoesNotContain("renamed.txt", Names(Side));
        }

        // A folder that isn't empty can't be deleted, nor renamed by the local side; each says so.
        TextBox Console = (TextBox)Servers.Get(Servers.Get(gWindow, "tbConsole"), "gTextBox");
        Select("lvLocal", "lsub");
        Click(gWindow, "miDelete");
        Assert.Contains("Could not delete", Console.Text);
        Select("lvLocal", "lsub");
        WithName("moved", "miRename");
        Assert.Contains("Could not rename", Console.Text);
        Assert.True(Directory.Exists(Path.Combine(gLocal, "lsub")));
    }

    [Fact]
    public void DisconnectAddsTheTrafficToTheSiteTotals()
    {
        Connect();
        // Disconnect clears the remote list and adds the session's traffic to the site: received
        // goes from 10 past 100, and sent passes the 10 bytes of local.txt.
        Select("lvLocal", "local.txt");
        Click(gWindow, "miUpload");
        Click(gWindow, "miDisconnect");
        Assert.Empty(Names("lvRemote"));
        Assert.True(FTPSitesManager.List[0].DataRecived > 100);
        Assert.True(FTPSitesManager.List[0].DataSent > "local text".Length);
        // Closing the window saves the totals, which the reread shows. Start opens a new window
        // for Dispose to close.
        gWindow.Close();
        FTPSitesManager.ReadFile(SitesFile());
        Assert.True(FTPSitesManager.List[0].DataSent > "local text".Length);
        Start();
    }

    [Fact]
    public void SavesTheSettings()
    {
        Connect();
        using (new DialogWatcher(f =>
        {
            ((CheckBox)Servers.Get(f, "cbAutomaticBufferSize")).Checked = false;
            ((TrackBar)Servers.Get(f, "tbScalingText")).Value = 2;
            // The check box and the scale are applied to the live client at once. Scale position 2
            // is saved as UIScale 1.2.
            Servers.Call(f, "miCloseSave_Click", null, EventArgs.Empty);
        }))
            Click(gWindow, "miSettings");
        Assert.False(((FTP_Library.FTPClient)Servers.Get(gWindow, "gFTPClient")).AutomaticBufferSizeAdjustment);
        string Saved = File.ReadAllText(SitesFile());
        Assert.Contains("AutoBufferSize=\"False\"", Saved);
        Assert.Contains("UIScale=\"1.2\"", Saved);
    }

    [Fact]
    public void StartSendsTheSavedCrashReports()
    {
        string Vendor = Path.Combine(gConfig, "www.SolreRen.com");
        // The window is closed before the file is edited: Close saves the file with double-quoted
        // attributes, which is the form Replace looks for. The report is saved in the vendor
        // folder the way the app itself saves one.
        gWindow.Close();
        new AppErrorReport.SubmitError { HostApplicationDataFolder = Vendor, ApplicationName = "FTPClientPocket", ApplicationVersion = "1.0.0.0" }.AddExeception(new Exception("saved crash"), "before start");
        File.WriteAllText(SitesFile(), File.ReadAllText(SitesFile()).Replace("SendCrashReports=\"False\"", "SendCrashReports=\"True\""));
        Environment.SetEnvironmentVariable("DTCLIENT_HOST", "127.0.0.1");
        Process Reports = Servers.StartErrorReportServer(Path.Combine(gConfig, "received"), "");
        try
        {
            // Start must send the saved report to the loopback report server and then delete it.
            Start();
            Assert.True(Servers.WaitFor(() => Directory.GetFiles(Path.Combine(Vendor, "ErrorReports")).Length == 0));
            Assert.Contains("saved crash", File.ReadAllText(Directory.GetFiles(Path.Combine(gConfig, "received"))[0]));
        }
        finally
        {
            Servers.Stop(Reports);
        }
    }

    [Fact]
    public void UpdateCheckOffersTheBetaAndKeepsTheSkippedVersion()
    {
        string Web = Servers.NewFolder();
        File.WriteAllText(Path.Combine(Web, "FTPClientPocket.txt"), "Program Version: 1.0.0.0\nBeta Program Version: 1.5.0.0\nNormal URL: http://127.0.0.1/stable\nBeta URL: http://127.0.0.1/beta\n");
        Process Http = Servers.StartHttp(Web, 8766);
        try
        {
            UpdateInformation Shown = null;
            DialogWatcher Watcher = new DialogWatcher(f =>
            {
                if (f is AboutDialog)
                    Servers.Call(f, "miUpdateCheck_Click", null, EventArgs.Empty);
                if (f is UpdateInformation)
                {
                    Shown = (UpdateInformation)f;
                    Servers.Call(f, "miSkipThisVersion_Click", null, EventArgs.Empty);
                }
            });
            Click(gWindow, "miAbout");
            // The check finishes through the message loop, so DoEvents is pumped while waiting for
            // the dialog to close.
            Assert.True(Servers.WaitFor(() => { Application.DoEvents(); return Shown != null && !Shown.Visible; }));
            Assert.Equal("1.5.0.0 BETA", Shown.NewVersion.ToString());
            Assert.Equal(new ExVersion("1.5.0.0", true), FTPSitesManager.Settings.SkipBellow);

            gWindow.Close();
            Start();
            Assert.True(FTPSitesManager.Settings.SkipBellow.IsBeta);
            Assert.Equal(new ExVersion("1.5.0.0", true), FTPSitesManager.Settings.SkipBellow);
            Click(gWindow, "miAbout");
            // With the offered version skipped, a second check shows only a message saying this is
            // the newest version.
            Assert.True(Servers.WaitFor(() => { Application.DoEvents(); return Watcher.Messages.Count > 0; }));
            Assert.Contains("newest version", Watcher.Messages[0]);
            Watcher.Dispose();
        }
        finally
        {
            Servers.Stop(Http);
            Directory.Delete(Web, true);
        }
    }
}
