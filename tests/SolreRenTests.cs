/*
 * Tests the update check, update rating dialog, HTTP downloader, text-box console, log writer,
 * SimpleXML, ExVersion, utility parsers and TimeLeft against real files and loopback sockets. Each
 * test instance gets its own folder and port from Servers. The constructor starts an HTTP process
 * for that folder, and Dispose stops it and deletes the folder, so tests never share fixtures. The
 * classes under test report through callbacks, so tests poll with Servers.WaitFor before
 * asserting. ServeWithoutLength adds a raw socket server for responses the folder server can't
 * shape.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SolreRen.AutomaticUpdateSystems;
using SolreRen.Controls;
using SolreRen.UtilityClasses;
using Xunit;

public class SolreRenTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the folder and port are ready when
    /// StartHttp uses them.
    /// </summary>
    string gFolder = Servers.NewFolder();
    int gPort = Servers.FreePort();
    Process gHttp;

    public SolreRenTests()
    {
        gHttp = Servers.StartHttp(gFolder, gPort);
    }

    public void Dispose()
    {
        Servers.Stop(gHttp);
        // The recursive delete also removes every fixture and log file a test wrote into the
        // folder.
        Directory.Delete(gFolder, true);
    }

    /// <summary>
    /// Writes update.txt with the given stable and beta versions, then checks it from a fixed
    /// current version of 1.0.0.0. SkipBeta is built with the beta flag set. The URLs are passed in
    /// order.
    /// </summary>
    WebUpdateCheck.UpdateCheckDone Check(string Stable, string Beta, string SkipBeta, params string[] Urls)
    {
        File.WriteAllText(Path.Combine(gFolder, "update.txt"), "Program Version: " + Stable + "\r\nBeta Program Version: " + Beta + "\r\nNormal URL: http://127.0.0.1/stable\r\nBeta URL: http://127.0.0.1/beta\r\n");
        WebUpdateCheck Check = new WebUpdateCheck();
        Check.CurrentVersionNumber = new ExVersion("1.0.0.0", false);
        Check.SkipBetaBellow = new ExVersion(SkipBeta, true);
        Check.UpdateURLs = Urls;
        // Nullable so that WaitFor can tell "no callback yet" apart from any enum value. If
        // WaitFor returns false, the Assert fails the test before Value is read.
        WebUpdateCheck.UpdateCheckDone? Result = null;
        Check.cbDoneWithCheck = (Status, W) => Result = Status;
        Check.StartUpdateCheck();
        Assert.True(Servers.WaitFor(() => Result != null));
        return Result.Value;
    }

    [Fact]
    public void UpdateCheckReportsEachOutcomeAndFallsThroughDeadUrls()
    {
        string Good = "http://127.0.0.1:" + gPort + "/update.txt";
        string Dead = "http://127.0.0.1:" + Servers.FreePort() + "/update.txt";
        Assert.Equal(WebUpdateCheck.UpdateCheckDone.NewExeUpdate, Check("1.0.0.1", "1.0.0.0", "0.0.0.1", Dead, Good));
        Assert.Equal(WebUpdateCheck.UpdateCheckDone.NewBetaExeUpdate, Check("1.0.0.0", "1.2.0.0", "1.1.0.0", Good));
        Assert.Equal(WebUpdateCheck.UpdateCheckDone.NoUpdates, Check("1.0.0.0", "1.2.0.0", "1.2.0.0", Good));
        Assert.Equal(WebUpdateCheck.UpdateCheckDone.ErrorCheckForUpdate, Check("1.0.0.0", "1.2.0.0", "1.2.0.0", Dead, Dead));
        // A two-part stable version like "1.0" is reported as an error rather than compared.
        Assert.Equal(WebUpdateCheck.UpdateCheckDone.ErrorCheckForUpdate, Check("1.0", "1.2.0.0", "1.2.0.0", Good));
    }

    [Fact]
    public void UpdateInformationRatesTheUpdate()
    {
        // Columns are new version, its beta flag, current version, its beta flag, and the expected
        // label text. Stable over stable is rated highest, beta over beta next, and beta over
        // stable lowest.
        string[,] Cases = { { "2.0.0.0", "n", "1.0.0.0", "n", "Highly recommended" }, { "2.0.0.0", "b", "1.0.0.0", "b", "Recommended" }, { "2.0.0.0", "b", "1.0.0.0", "n", "Optional" } };
        for (int i = 0; i < Cases.GetLength(0); i++)
        {
            using (UpdateInformation Info = new UpdateInformation())
            {
                Info.NewVersion = new ExVersion(Cases[i, 0], Cases[i, 1] == "b");
                Info.CurrentVersion = new ExVersion(Cases[i, 2], Cases[i, 3] == "b");
                Info.Show();
                // The status label is looked up by its control name and read after Show.
                Assert.Equal(Cases[i, 4], ((Label)Servers.Get(Info, "lUpdateStatusValue")).Text);
                Info.Close();
            }
        }
    }

    [Fact]
    public void HttpDownloaderGetsToMemoryAndFileAndReportsMissingFile()
    {
        byte[] Data = new byte[5000];
        // A fixed seed makes the 5000 bytes the same on every run.
        new Random(1).NextBytes(Data);
        File.WriteAllBytes(Path.Combine(gFolder, "data.bin"), Data);
        HttpDownloader Downloader = new HttpDownloader(7);
        int Done = 0;
        HttpDownloader.eDownloadStatus Error = HttpDownloader.eDownloadStatus.NoErrors;
        // Done counts completions, and each WaitFor waits for the next count, so the downloads on
        // this one downloader run strictly one after another.
        Downloader.cbOnDoneWorking = Id => Done++;
        Downloader.cbOnError = (Id, Type) => Error = Type;

        Downloader.Download("http://127.0.0.1:" + gPort + "/data.bin");
        Assert.True(Servers.WaitFor(() => Done == 1));
        Assert.Equal(Data, Downloader.DownloadedContent);

        string Target = Path.Combine(gFolder, "copy.bin");
        Downloader.DownloadFile("http://127.0.0.1:" + gPort + "/data.bin", Target);
        Assert.True(Servers.WaitFor(() => Done == 2));
        Assert.Equal(Data, File.ReadAllBytes(Target));

        Downloader.Download("http://127.0.0.1:" + gPort + "/missing.bin");
        Assert.True(Servers.WaitFor(() => Error != HttpDownloader.eDownloadStatus.NoErrors));
        Assert.Equal(HttpDownloader.eDownloadStatus.FileNotThere, Error);

        // With no length sent, the blocks still reach the file.
        byte[] Block = new byte[2048];
        new Random(3).NextBytes(Block);
        // Go is already set, so the server sends the first block plus 2 more, which makes the
        // three concatenated blocks expected below.
        Downloader.DownloadFile("http://127.0.0.1:" + ServeWithoutLength(Block, 2, new ManualResetEvent(true)) + "/", Target);
        Assert.True(Servers.WaitFor(() => Done == 3));
        Assert.Equal(Block.Concat(Block).Concat(Block), File.ReadAllBytes(Target));

        // Disposed during a download, the worker stops and lets the file go.
        ManualResetEvent Go = new ManualResetEvent(false);
        // Go is unset, so only the first of six possible blocks goes out before Dispose.
        Downloader.DownloadFile("http://127.0.0.1:" + ServeWithoutLength(Block, 5, Go) + "/", Target);
        Thread.Sleep(500);
        Downloader.Dispose();
        Go.Set();
        // The server's five further sends take about 500 ms. A file shorter than six blocks after
        // 1.5 s shows the disposed worker stopped writing.
        Thread.Sleep(1500);
        Assert.True(new FileInfo(Target).Length < 6 * Block.Length);
    }

    /// <summary>
    /// Answers one request with no Content-Length: the head and a block, then, once Go is set,
    /// Blocks more blocks 100 ms apart, and closes.
    /// </summary>
    static int ServeWithoutLength(byte[] Block, int Blocks, ManualResetEvent Go)
    {
        // Port 0 lets the OS choose a free port, which is read back after Start and returned.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        new Thread(() =>
        {
            try
            {
                // Only one connection is accepted. After it, the thread stops the listener and
                // ends.
                using (Socket s = l.AcceptSocket())
                {
                    // The request is read once and discarded. The code assumes it fits a single
                    // 4096-byte Receive.
                    s.Receive(new byte[4096]);
                    // With HTTP/1.0 and no Content-Length, the body ends when the socket closes,
                    // which the using block does.
                    s.Send(System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"));
                    s.Send(Block);
                    // The timeout keeps the thread from waiting forever if Go is never set.
                    Go.WaitOne(5000);
                    for (int i = 0; i < Blocks; i++)
                    {
                        Thread.Sleep(100);
                        s.Send(Block);
                    }
                }
            }
            catch { }
            l.Stop();
        }).Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    [Fact]
    public void TextBoxConsoleKeepsWhatFitsLogsToFileAndTakesConsole()
    {
        // ConsoleOverride redirects Console.Out, so the original writer is saved and restored
        // before the assertions.
        TextWriter Old = Console.Out;
        using (Form f = new Form())
        {
            TextBoxConsole Box = new TextBoxConsole();
            Box.Font = new System.Drawing.Font("Arial", 7F);
            f.Controls.Add(Box);
            f.Show();
            // At Arial 7, a 200x60 box holds far fewer than 30 lines. The asserts show the newest
            // line kept, the oldest dropped, and fewer than 30 lines left.
            Box.Size = new System.Drawing.Size(200, 60);
            Box.LogFile = new LogFileWriter(gFolder, "box");
            // The log file receives every line even after the box trims them, as checked at the
            // end.
            Box.LogToFile = true;
            for (int i = 0; i < 30; i++)
                Box.AddLine("line " + i);
            string Text = ((TextBox)Servers.Get(Box, "gTextBox")).Text;
            Assert.Contains("line 29", Text);
            Assert.DoesNotContain("line 0\r", Text);
            Assert.True(Text.Split('\n').Length < 30);

            Box.LogFile.WriteToConsole = true;
            // Console output reaches the box only while ConsoleOverride is true. Text written
            // after it is cleared must not appear.
            Box.ConsoleOverride = true;
            Console.WriteLine("from the console");
            Box.ConsoleOverride = false;
            Console.WriteLine("after the console");
            Console.SetOut(Old);
            Assert.Contains("from the console", ((TextBox)Servers.Get(Box, "gTextBox")).Text);
            Assert.DoesNotContain("after the console", ((TextBox)Servers.Get(Box, "gTextBox")).Text);
            // The writer is disposed before the file is read, so its contents are final.
            Box.LogFile.Dispose();
            string Log = File.ReadAllText(Directory.GetFiles(gFolder, "box*.txt")[0]);
            Assert.Contains("line 0", Log);
            Assert.Contains("line 29", Log);
        }
    }

    [Fact]
    public void LogFileWriterBuffersWhileTheFileCantOpen()
    {
        DateTime Now = DateTime.Now;
        // Builds the writer's daily file name from year, month and day without zero padding. A
        // directory with that name makes the file impossible to open.
        string Name = Path.Combine(gFolder, "log" + Now.Year + "-" + Now.Month + "-" + Now.Day + ".txt");
        Directory.CreateDirectory(Name);
        LogFileWriter Log = new LogFileWriter(gFolder, "log");
        Log.WriteLine("kept while closed");
        Log.Write("also kept");
        Directory.Delete(Name);
        // Moves the private failure time four minutes back so the writer's retry wait counts as
        // passed without sleeping.
        typeof(LogFileWriter).GetField("gFatalErrorTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Log, Now.AddMinutes(-4));
        Log.WriteLine("after");
        Log.Dispose();
        // Both buffered writes reach the file in order, with the Write text ending on its own
        // line. Carriage returns are stripped so that only the newlines are compared.
        Assert.Equal("kept while closed\nalso kept\nafter\n", File.ReadAllText(Name).Replace("\r", ""));
    }

    [Fact]
    public void SimpleXmlKeepsValuesThroughARoundTrip()
    {
        SimpleXML Doc = new SimpleXML();
        int Line = Doc.AddLine();
        // A newline, quotes and an ampersand must survive ToString and FromString. "After" checks
        // that escaping didn't swallow the item that follows.
        Doc.SetItemString(Line, "Text", "two\nlines");
        Doc.SetItemString(Line, "Quote", "say \"hi\" & go");
        Doc.SetItemString(Line, "After", "kept");
        Doc.SetItemString(Doc.AddLine(), "a", "b");
        Doc.SetItemString(Doc.AddLine(), "Name", "second");
        SimpleXML Back = new SimpleXML();
        Back.FromString(Doc.ToString());
        // AddLine numbers lines from 0, and the three added lines come back as rows 0 to 2.
        Assert.Equal(3, Back.Count);
        Assert.Equal("two\nlines", Back.GetItemString(0, "Text"));
        Assert.Equal("say \"hi\" & go", Back.GetItemString(0, "Quote"));
        Assert.Equal("kept", Back.GetItemString(0, "After"));
        Assert.Equal("b", Back.GetItemString(1, "a"));
        Assert.Equal("second", Back.GetItemString(2, "Name"));
    }

    [Fact]
    public void ExVersionComparesByVersion()
    {
        ExVersion Low = new ExVersion("1.2.3.4", false), High = new ExVersion("1.2.10.0", true);
        Assert.True(High > Low && Low < High && High >= Low && Low <= High && Low != High);
        // Equality ignores the beta flag.
        Assert.True(new ExVersion("1.2.3.4", true) == Low);
        // Comparing with null neither throws nor reports a match.
        Assert.True(Low != null && !(Low == null));
        Assert.Equal("1.2.3.4 Stable", Low.ToString());
        Assert.Equal("1.2.10.0 BETA", High.ToString());
    }

    [Fact]
    public void UtilFunctionsParseAndFormat()
    {
        Assert.True(UtilFunctions.IsValidVersionNumber("3.1.5.3"));
        Assert.False(UtilFunctions.IsValidVersionNumber("3.1.5"));
        Assert.Equal(new Version(0, 0, 0, 1), UtilFunctions.GetVersionFromString("x"));
        ExVersion V = UtilFunctions.GetExVersionFromString("1.2.3.4 BETA");
        Assert.True(V.IsBeta && V.Version == new Version(1, 2, 3, 4));
        Assert.False(UtilFunctions.GetExVersionFromString("1.2.3.4 Stable").IsBeta);
        // 1536 / 1024 = 1.5, which is formatted as "1.5kB".
        Assert.Equal("1.5kB", UtilFunctions.GetFileSize(1536));
        // 1500 / 1024 ≈ 1.46 shows as a whole "1 Kb".
        Assert.Equal("1 Kb", UtilFunctions.GetSizeString(1500));
        Assert.Equal("1.5 Mb", UtilFunctions.GetSizeString(1536 * 1024));
        // 5,000,000 / 1,048,576 ≈ 4.768, which shows as 4.76, so the value is cut to two decimals
        // rather than rounded.
        Assert.Equal("4.76 Mb`s", UtilFunctions.ConvertToSpeedString(5000000));
        Assert.Equal("1:05:07", UtilFunctions.GetTimeSpanString(new TimeSpan(1, 5, 7)));
        Assert.Equal("file.txt", UtilFunctions.GetFileNameShort(@"\a\file.txt"));
        // A negative string falls back to the default 21.
        Assert.Equal(21, UtilFunctions.GetIntFromString("-5", 21));
        Assert.Equal(42, UtilFunctions.GetIntFromString("42", 21));
        // Values past the int range parse as long.
        Assert.Equal(5000000000, UtilFunctions.GetLongFromString("5000000000", 0));
        Assert.True(UtilFunctions.GetBoolFromString("True", false));
        Assert.True(UtilFunctions.GetBoolFromString("true", true));
        Assert.False(UtilFunctions.GetBoolFromString("False", true));
    }

    [Fact]
    public void TimeLeftGivesSpeedAndTimeLeft()
    {
        TimeLeft Left = new TimeLeft();
        // A first sample of 0, as at a transfer's start, gives way to the next.
        Left.AddSample(0);
        Left.AddSample(1000000);
        Thread.Sleep(1100);
        Left.AddSample(3000000);
        Thread.Sleep(1100);
        // 3,000,000 − 1,000,000 bytes across the roughly one-second gap gives 2,000,000 bytes per
        // second.
        Assert.Equal(2000000, Left.GetBytesPrSec());
        // The expected 10 s equals 20,000,000 / 2,000,000 bytes per second.
        Assert.Equal(TimeSpan.FromSeconds(10), Left.GetTimeLeft(20000000));
    }
}
