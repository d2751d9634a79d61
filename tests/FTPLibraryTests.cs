/*
 * Tests FTP_Library's FTPClient against an FTP server process that Servers starts on a free local
 * port, serving gRoot. The constructor fills gRoot with a 300000-byte file and a sub/deeper tree,
 * and sets cbOverWriteFiles to answer yes, so transfers onto existing files go ahead unless a test
 * swaps it. Downloads and uploads finish asynchronously: Transfer starts one and waits for
 * cbFileUploadOrDownloadDone, whose bool is the outcome. Listing parsers are tested on fixed
 * strings without a server. Dispose disconnects before stopping the server, then deletes both
 * folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FTP_Library;
using Xunit;

public class FTPLibraryTests : IDisposable
{
    string gRoot = Servers.NewFolder();
    string gLocal = Servers.NewFolder();
    int gPort = Servers.FreePort();
    Process gServer;
    FTPClient gClient = new FTPClient();
    byte[] gData = new byte[300000];

    public FTPLibraryTests()
    {
        // A fixed seed gives the same bytes on every run, so a byte mismatch in a transfer can be
        // reproduced.
        new Random(2).NextBytes(gData);
        File.WriteAllBytes(Path.Combine(gRoot, "a file.bin"), gData);
        Directory.CreateDirectory(Path.Combine(gRoot, "sub", "deeper"));
        File.WriteAllText(Path.Combine(gRoot, "sub", "inner.txt"), "inner");
        File.WriteAllText(Path.Combine(gRoot, "sub", "deeper", "x.txt"), "x");
        gServer = Servers.StartFtp(gRoot, gPort);
        gClient.cbOverWriteFiles = Files => true;
    }

    public void Dispose()
    {
        gClient.Disconnect();
        Servers.Stop(gServer);
        Directory.Delete(gRoot, true);
        Directory.Delete(gLocal, true);
    }

    /// <summary>
    /// The mode is set after Connect because the client may choose a mode itself while connecting,
    /// as GoesActiveOnTheOwnAddressAndTransfers shows.
    /// </summary>
    void Connect(eFTPMode Mode)
    {
        gClient.Connect("127.0.0.1", gPort, "user", "secret");
        Assert.True(gClient.IsConnected);
        gClient.gFTPMode = Mode;
    }

    bool Transfer(Action Start)
    {
        bool? Done = null;
        gClient.cbFileUploadOrDownloadDone = Ok => Done = Ok;
        Start();
        // Waits for the done callback rather than the call's return, since transfers complete on
        // another thread.
        Assert.True(Servers.WaitFor(() => Done != null));
        return Done.Value;
    }

    stDirItem Find(stDirItem[] List, string Name)
    {
        return List.Single(i => i.Name == Name);
    }

    [Fact]
    public void ConnectsListsAndChangesFolder()
    {
        Connect(eFTPMode.Passive);
        // Remote paths use backslashes and start at \. The listing begins with a ".." entry even
        // at the root.
        Assert.Equal(@"\", gClient.CurrentDirectory);
        stDirItem[] List = gClient.GetFileList();
        Assert.Equal("..", List[0].Name);
        Assert.Equal(gData.Length, Find(List, "a file.bin").FileSize);
        Assert.True(Find(List, "sub").IsFolder);

        gClient.ChangeDir("sub");
        Assert.Equal(@"\sub", gClient.CurrentDirectory);
        Assert.Equal(5, Find(gClient.GetFileList(), "inner.txt").FileSize);
        gClient.ChangeDir("..");
        Assert.Equal(@"\", gClient.CurrentDirectory);
        // The mode can change between calls on one connection; the next listing then uses an
        // active data connection.
        gClient.gFTPMode = eFTPMode.Active;
        Assert.True(Find(gClient.GetFileList(), "sub").IsFolder);
    }

    /// <summary>
    /// Reached through the machine's own network address (the one Internals puts in PORT), the
    /// client picks active mode by itself.
    /// </summary>
    [Fact]
    public void GoesActiveOnTheOwnAddressAndTransfers()
    {
        // Own is the host name's first IPv4 address. The server is started on that address, and
        // the client is never told to go active.
        string Own = OwnAddress();
        int Port = Servers.FreePort();
        Process Server = Servers.StartFtp(gRoot, Port, Own);
        try
        {
            gClient.Connect(Own, Port, "user", "secret");
            Assert.Equal(eFTPMode.Active, gClient.gFTPMode);
            Assert.True(Find(gClient.GetFileList(), "sub").IsFolder);
            string Local = Path.Combine(gLocal, "copy.bin");
            Assert.True(Transfer(() => gClient.Download(@"\a file.bin", Local)));
            Assert.Equal(gData, File.ReadAllBytes(Local));
            Assert.True(Transfer(() => gClient.Upload(Local, @"\sub\up.bin")));
            Assert.Equal(gData, File.ReadAllBytes(Path.Combine(gRoot, "sub", "up.bin")));
        }
        finally
        {
            gClient.Disconnect();
            Servers.Stop(Server);
        }
    }

    static string OwnAddress()
    {
        return Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
    }

    /// <summary>
    /// With no progress reports asked for, the data itself keeps the 15 second watchdog off.
    /// </summary>
    [Fact]
    public void ActiveDownloadOutlastsTheWatchdog()
    {
        // 600000 bytes from a server started slow. The loop polls for up to 60 × 500 ms = 30 s,
        // twice the watchdog time. No cbFileProgress is set, so only the data can keep the
        // watchdog from firing.
        byte[] Data = gData.Concat(gData).ToArray();
        File.WriteAllBytes(Path.Combine(gRoot, "slow.bin"), Data);
        string Own = OwnAddress();
        int Port = Servers.FreePort();
        Process Server = Servers.StartSlowFtp(gRoot, Port, Own, 30000);
        try
        {
            gClient.Connect(Own, Port, "user", "secret");
            Assert.Equal(eFTPMode.Active, gClient.gFTPMode);
            string Local = Path.Combine(gLocal, "slow.bin");
            bool? Done = null;
            gClient.cbFileUploadOrDownloadDone = Ok => Done = Ok;
            gClient.Download(@"\slow.bin", Local);
            for (int i = 0; i < 60 && Done == null; i++)
                Thread.Sleep(500);
            Assert.True(Done);
            Assert.Equal(Data, File.ReadAllBytes(Local));
        }
        finally
        {
            gClient.Disconnect();
            Servers.Stop(Server);
        }
    }

    [Fact]
    public void ServerClosingTheConnectionIsReported()
    {
        // Port 0 lets the system pick a free port. The fake server sends a 220 greeting, then
        // shuts its sending side, so the client's read of the login reply reaches end of stream.
        TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        Socket Server = null;
        new Thread(() =>
        {
            Server = Listener.AcceptSocket();
            Server.Send(System.Text.Encoding.ASCII.GetBytes("220 ready\r\n"));
            Server.Shutdown(SocketShutdown.Send);
        }).Start();
        eFTPConnectionErrors? Error = null;
        gClient.cbConnectionError = (e, Text) => Error = e;
        // Connect runs on its own thread so a hang fails the 10-second Join instead of blocking
        // the test run.
        Thread Connecting = new Thread(() => gClient.Connect("127.0.0.1", ((IPEndPoint)Listener.LocalEndpoint).Port, "user", "secret"));
        Connecting.Start();
        Assert.True(Connecting.Join(10000));
        Assert.Equal(eFTPConnectionErrors.TerminatedConnection, Error);
        Assert.False(gClient.IsConnected);
        Server.Close();
        Listener.Stop();
    }

    [Fact]
    public void WrongPasswordIsReported()
    {
        eFTPConnectionErrors? Error = null;
        gClient.cbConnectionError = (e, Text) => Error = e;
        // Connect here returns only after cbConnectionError has fired, so Error can be checked
        // right away.
        gClient.Connect("127.0.0.1", gPort, "user", "wrong");
        Assert.Equal(eFTPConnectionErrors.WrongUserNameOrPassword, Error);
        Assert.False(gClient.IsConnected);
    }

    [Fact]
    public void DownloadsAndUploadsAFile()
    {
        Connect(eFTPMode.Passive);
        long Progress = 0;
        // A 10 ms report delay gives many progress calls; the last reported position must equal
        // the full length, 300000.
        gClient.ProgressReportDelay = 10;
        gClient.cbFileProgress = (Pos, Size) => Progress = Pos;
        string Local = Path.Combine(gLocal, "copy.bin");
        Assert.True(Transfer(() => gClient.Download(@"\a file.bin", Local)));
        Assert.Equal(gData, File.ReadAllBytes(Local));
        Assert.Equal(gData.Length, Progress);

        gClient.ChangeDir("sub");
        // After ChangeDir("sub") the upload still names an absolute path, so where the file lands
        // does not depend on the current folder.
        Assert.True(Transfer(() => gClient.Upload(Local, @"\sub\up.bin")));
        Assert.Equal(gData, File.ReadAllBytes(Path.Combine(gRoot, "sub", "up.bin")));
        Assert.True(gClient.IsConnected);
        // Both counters exceed the file length, so they count more than the one file's bytes.
        Assert.True(gClient.DataRecived > gData.Length && gClient.DataSent > gData.Length);
    }

    [Fact]
    public void ResumesAPartDownloadAndAsksBeforeOverwriting()
    {
        Connect(eFTPMode.Passive);
        string Local = Path.Combine(gLocal, "part.bin");
        // The local file holds the first 100000 bytes. With the third argument true the download
        // resumes, and the finished file must still equal the remote one byte for byte.
        File.WriteAllBytes(Local, gData.Take(100000).ToArray());
        Assert.True(Transfer(() => gClient.Download(@"\a file.bin", Local, true)));
        Assert.Equal(gData, File.ReadAllBytes(Local));

        string[] Asked = null;
        // Answering no fails both transfers: the download leaves "keep" in place and asks with the
        // local path first, and the upload onto the existing remote file leaves it unchanged.
        gClient.cbOverWriteFiles = Files => { Asked = Files; return false; };
        File.WriteAllText(Local, "keep");
        Assert.False(Transfer(() => gClient.Download(@"\a file.bin", Local)));
        Assert.Equal("keep", File.ReadAllText(Local));
        Assert.Equal(Local, Asked[0]);
        Assert.False(Transfer(() => gClient.Upload(Local, @"\a file.bin")));
        Assert.Equal(gData, File.ReadAllBytes(Path.Combine(gRoot, "a file.bin")));
    }

    [Fact]
    public void MakesRemovesDeletesAndRenames()
    {
        Connect(eFTPMode.Passive);
        gClient.MakeDir(@"\new folder");
        Assert.True(Directory.Exists(Path.Combine(gRoot, "new folder")));
        gClient.RemoveDir(@"\new folder");
        Assert.False(Directory.Exists(Path.Combine(gRoot, "new folder")));
        gClient.RenameFile(@"\sub\inner.txt", @"\sub\renamed.txt");
        Assert.True(File.Exists(Path.Combine(gRoot, "sub", "renamed.txt")));
        gClient.DeleteFile(@"\sub\renamed.txt");
        Assert.False(File.Exists(Path.Combine(gRoot, "sub", "renamed.txt")));
        Assert.True(gClient.IsConnected);
    }

    [Fact]
    public void ListsATreeRecursively()
    {
        Connect(eFTPMode.Passive);
        // The folder list starts with the requested folder written with a trailing backslash, then
        // each subfolder without one. File order is not fixed, so it is sorted before comparing.
        // The walk returns the client to the folder it started in.
        stDirFilesAndFolders Tree = gClient.GetAllFilesAndSubDirsList(@"\sub");
        Assert.Equal(new[] { @"\sub\", @"\sub\deeper" }, Tree.Folders.Select(f => f.Name));
        Assert.Equal(new[] { @"\sub\deeper\x.txt", @"\sub\inner.txt" }, Tree.Files.Select(f => f.Name).OrderBy(n => n));
        Assert.Equal(@"\", gClient.CurrentDirectory);
        // A relative folder is the same tree.
        Tree = gClient.GetAllFilesAndSubDirsList("sub");
        Assert.Equal(new[] { @"\sub\", @"\sub\deeper" }, Tree.Folders.Select(f => f.Name));
        Assert.Equal(@"\", gClient.CurrentDirectory);
    }

    [Fact]
    public void GivesSpeedAndTimeLeftDuringATransfer()
    {
        // 120 MB of zeros makes the download last long enough for progress calls with a measured
        // speed and time left. With automatic sizing off, gByteBuffer must still be 512 bytes at
        // the end.
        byte[] Big = new byte[120 * 1024 * 1024];
        File.WriteAllBytes(Path.Combine(gRoot, "big.bin"), Big);
        Connect(eFTPMode.Passive);
        gClient.AutomaticBufferSizeAdjustment = false;
        gClient.ProgressReportDelay = 100;
        string Speed = null, Left = null;
        gClient.cbFileProgress = (Pos, Size) => { Speed = gClient.GetSpeedString(); Left = gClient.GetTimeleftString(); };
        Assert.True(Transfer(() => gClient.Download(@"\big.bin", Path.Combine(gLocal, "big.bin"))));
        // The speed reads like "12.5 Mb`s", with a backtick; time left reads as
        // hours:minutes:seconds, for example 0:01:05.
        Assert.Matches(@"^\d+(\.\d+)? (Bytes|Kb`s|Mb`s)$", Speed);
        Assert.Matches(@"^\d+:\d\d:\d\d$", Left);
        Assert.Equal(512, ((byte[])Servers.Get(gClient, "gByteBuffer")).Length);
    }

    [Fact]
    public void ParsesWindowsAndUnixListings()
    {
        // In a Windows listing, <DIR> marks a folder and a number is the size. The date and time
        // are kept together as Date, names may contain spaces, and the parser puts ".." first.
        stDirItem[] Win = DirectoryStringParser.ParseWindows("12-14-26  06:00PM       <DIR>          my folder\r\n12-14-26  06:01PM                 1234 a file.txt\r\n");
        Assert.Equal(new[] { "..", "my folder", "a file.txt" }, Win.Select(i => i.Name));
        Assert.True(Win[1].IsFolder);
        Assert.Equal(1234, Win[2].FileSize);
        Assert.Equal("12-14-26  06:01PM", Win[2].Date);

        // The "total 8" line yields no item, a double space inside a name is kept, and the link
        // entry is named "link" without its "-> a" target. An older file's date keeps the year
        // form "Jan  2  2025" as written. Text that is not a listing throws FormatException.
        stDirItem[] Unix = DirectoryStringParser.ParseUnixL8("total 8\r\ndrwxr-xr-x   2 owner    group        4096 Dec 14 18:00 my folder\r\n-rw-r--r--   1 owner    group          77 Jan  2  2025 a  file.txt\r\nlrwxrwxrwx   1 owner    group           5 Dec 14 18:00 link -> a\r\n");
        Assert.Equal(new[] { "..", "my folder", "a  file.txt", "link" }, Unix.Select(i => i.Name));
        Assert.True(Unix[1].IsFolder);
        Assert.Equal(77, Unix[2].FileSize);
        Assert.Equal("Jan  2  2025", Unix[2].Date);
        Assert.Throws<FormatException>(() => DirectoryStringParser.ParseUnixL8("not a listing\r\n"));
    }
}
