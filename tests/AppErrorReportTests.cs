using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AppErrorReport;
using Xunit;

public class AppErrorReportTests : IDisposable
{
    /// <summary>
    /// gFolder stands in for the host application data folder: saved reports go to its ErrorReports
    /// subfolder (gReports), and ServerFolder points the report server at its received subfolder.
    /// </summary>
    string gFolder = Servers.NewFolder();
    string gReports;
    Process gServer;

    public AppErrorReportTests()
    {
        Environment.SetEnvironmentVariable("DTCLIENT_HOST", "127.0.0.1");
        gReports = Path.Combine(gFolder, "ErrorReports");
    }

    public void Dispose()
    {
        if (gServer != null)
            Servers.Stop(gServer);
        Directory.Delete(gFolder, true);
    }

    /// <summary>
    /// Adds Reports exceptions with the texts "crash 0", "crash 1" and so on, each with "extra i"
    /// and culture en-GB. AddExeception saves at once, so the tests find the files as soon as this
    /// returns.
    /// </summary>
    SubmitError NewSubmitError(int Reports)
    {
        SubmitError Submit = new SubmitError();
        Submit.HostApplicationDataFolder = gFolder;
        Submit.ApplicationName = "FTPClientPocket";
        Submit.ApplicationVersion = "1.0.0.0";
        for (int i = 0; i < Reports; i++)
            Submit.AddExeception(new InvalidOperationException("crash " + i), "extra " + i, "en-GB");
        return Submit;
    }

    string ServerFolder()
    {
        return Path.Combine(gFolder, "received");
    }

    [Fact]
    public void ReportsAreSavedEncryptedAndLoadedBack()
    {
        SubmitError Submit = NewSubmitError(1);
        Submit.AddExeception(new ArgumentException("second \"quoted\""), "no culture");
        // Two AddExeception calls give two files, one report each; "crash 0" is not found in
        // either file's text because the content is encrypted.
        string[] Files = Directory.GetFiles(gReports, "*.erf2");
        Assert.Equal(2, Files.Length);
        Assert.DoesNotContain("crash 0", File.ReadAllText(Files[0]) + File.ReadAllText(Files[1]));

        Constants.stErrorReport[] Back = AppErrorReportFile.LoadFile(Files[0]);
        Constants.stErrorReport[] Other = AppErrorReportFile.LoadFile(Files[1]);
        // Directory.GetFiles gives no fixed order, so the pair is swapped when the first file is
        // not the one holding "extra 0".
        if (Back[0].ExtraInformation != "extra 0")
        {
            Constants.stErrorReport[] t = Back; Back = Other; Other = t;
        }
        Assert.Equal("FTPClientPocket", Back[0].ApplicationName);
        Assert.Equal("1.0.0.0", Back[0].ApplicationVersion);
        Assert.Equal("en-GB", Back[0].CultureOfMachine);
        Assert.Contains("crash 0", Back[0].Execption);
        Assert.False(string.IsNullOrEmpty(Back[0].DateOfError));
        // The second report was added without a culture argument and loads back with an empty
        // CultureOfMachine rather than null.
        Assert.Equal("", Other[0].CultureOfMachine);
        Assert.Contains("second \"quoted\"", Other[0].Execption);
        Assert.Equal("no culture", Other[0].ExtraInformation);

        // A file that no longer decrypts loads as an empty array and is deleted by LoadFile.
        File.WriteAllText(Files[0], "damaged");
        Assert.Empty(AppErrorReportFile.LoadFile(Files[0]));
        Assert.False(File.Exists(Files[0]));

        Assert.Equal("some text\nmore", AppErrorReportFile.DecryptString(AppErrorReportFile.EncryptString("some text\nmore")));

        SimpleXML Doc = new SimpleXML();
        // Of the four lines, only the first has ApplicationName, ApplicationVersion and Execption
        // all non-empty, so GetErrorReportsFromSXML keeps one report and drops any line missing
        // one of the three.
        foreach (string[] Fields in new string[][] { new[] { "a", "1", "e" }, new[] { "", "1", "e" }, new[] { "a", "", "e" }, new[] { "a", "1", "" } })
        {
            int Line = Doc.AddLine();
            Doc.SetItemString(Line, "ApplicationName", Fields[0]);
            Doc.SetItemString(Line, "ApplicationVersion", Fields[1]);
            Doc.SetItemString(Line, "Execption", Fields[2]);
        }
        Assert.Single(AppErrorReportFile.GetErrorReportsFromSXML(ref Doc));
        Doc = new SimpleXML();
        // A key follows an empty quoted value with no space in between, and ApplicationVersion
        // must still read as 1.
        Doc.FromString("ApplicationName=\"\"ApplicationVersion=\"1\"\r\n");
        Assert.Equal("1", Doc.GetItemString(0, "ApplicationVersion"));

        // The date is optional: a report without one is saved and loaded back.
        string NoDate = Path.Combine(gReports, "nodate.erf2");
        AppErrorReportFile.SaveFile(NoDate, new Constants.stErrorReport { ApplicationName = "a", ApplicationVersion = "1", Execption = "e" });
        Assert.Equal("e", AppErrorReportFile.LoadFile(NoDate).Single().Execption);
    }

    /// <summary>
    /// Background picks BackgroundCheckForOldFiles, otherwise SendErrorReport(false) without the
    /// dialog. If the callback never fires, the WaitFor assert fails instead of the test hanging.
    /// </summary>
    bool? Send(SubmitError Submit, bool Background = true)
    {
        bool? Result = null;
        Submit.cbDoneWithSubmition = Ok => Result = Ok;
        if (Background)
            Submit.BackgroundCheckForOldFiles();
        else
            Submit.SendErrorReport(false);
        Assert.True(Servers.WaitFor(() => Result != null));
        return Result;
    }

    [Fact]
    public void BackgroundCheckSendsSavedReportsAndDeletesThemOnAllOk()
    {
        NewSubmitError(2);
        // No server is running yet, so the check reports false and both saved files stay.
        Assert.False(Send(new SubmitError { HostApplicationDataFolder = gFolder }));
        Assert.Equal(2, Directory.GetFiles(gReports).Length);

        // With an empty server reply, a SubmitError that has no reports of its own sends the two
        // saved ones. They are deleted once all went through, the server stores both in one file,
        // and UpdateType stays NoUpdate.
        gServer = Servers.StartErrorReportServer(ServerFolder(), "");
        SubmitError Submit = new SubmitError { HostApplicationDataFolder = gFolder, ApplicationName = "FTPClientPocket", ApplicationVersion = "1.0.0.0" };
        Assert.True(Send(Submit));
        Assert.True(Servers.WaitFor(() => Directory.GetFiles(gReports).Length == 0));
        string Stored = File.ReadAllText(Directory.GetFiles(ServerFolder())[0]);
        Assert.Contains("crash 0", Stored);
        Assert.Contains("crash 1", Stored);
        Assert.Equal(Constants.eReturnUpdateType.NoUpdate, Submit.UpdateType);
    }

    [Fact]
    public void ALaterSendTakesTheReportsSavedSince()
    {
        gServer = Servers.StartErrorReportServer(ServerFolder(), "");
        // With nothing saved, the send reports false and the server stores nothing, so its folder
        // is never created.
        Assert.False(Send(new SubmitError { HostApplicationDataFolder = gFolder }, false));
        Assert.False(Directory.Exists(ServerFolder()));

        SubmitError Submit = NewSubmitError(1);
        Assert.True(Send(Submit, false));
        Assert.True(Servers.WaitFor(() => Directory.GetFiles(gReports).Length == 0));
        // The same SubmitError is reused: the second send carries only "later", because the first
        // report was deleted after it was sent. The test relies on the stored file names sorting
        // in arrival order.
        Submit.AddExeception(new InvalidOperationException("later"), "");
        Assert.True(Send(Submit, false));
        Assert.True(Servers.WaitFor(() => Directory.GetFiles(gReports).Length == 0));
        string[] Stored = Directory.GetFiles(ServerFolder()).OrderBy(f => f).ToArray();
        Assert.Equal(2, Stored.Length);
        Assert.Contains("later", File.ReadAllText(Stored[1]));
        Assert.DoesNotContain("crash 0", File.ReadAllText(Stored[1]));
    }

    [Fact]
    public void AppUpdateReplySetsTheUpdate()
    {
        // The reply holds a version and a URL separated by a space; SubmitError then sets
        // ApplicationUpdate and keeps the URL part as UpdateURL.
        gServer = Servers.StartErrorReportServer(ServerFolder(), "2.0.0.0 http://127.0.0.1/update");
        SubmitError Submit = NewSubmitError(1);
        Assert.True(Send(Submit));
        Assert.Equal(Constants.eReturnUpdateType.ApplicationUpdate, Submit.UpdateType);
        Assert.Equal("http://127.0.0.1/update", Submit.UpdateURL);
    }

    Form gReport;

    /// <summary>
    /// The watcher sees every form that is shown. For the VisualReportError form it keeps the form
    /// in gReport, shows the error, then submits. Each message that closes is passed to Closed, and
    /// the one containing LastMessage closes the report form, which lets SendErrorReport(true)
    /// return. Messages keeps the texts in order for the asserts.
    /// </summary>
    DialogWatcher ShowAndSubmit(SubmitError Submit, string LastMessage)
    {
        DialogWatcher Watcher = new DialogWatcher(f =>
        {
            if (f is VisualReportError)
            {
                gReport = f;
                Servers.Call(f, "miShowError_Click", null, EventArgs.Empty);
                Servers.Call(f, "miSubmit_Click", null, EventArgs.Empty);
            }
        });
        Watcher.Closed = Text =>
        {
            if (Text.Contains(LastMessage))
                gReport.Close();
        };
        Submit.SendErrorReport(true);
        Watcher.Dispose();
        return Watcher;
    }

    [Fact]
    public void ReportDialogShowsAndSubmitsTheReports()
    {
        // With no server the submit fails. The first message is the shown error with "crash 0",
        // miSubmit stays enabled for another try, and the report file is kept.
        DialogWatcher Failed = ShowAndSubmit(NewSubmitError(1), "There was a error");
        Assert.Contains("crash 0", Failed.Messages[0]);
        Assert.True(((MenuItem)Servers.Get(gReport, "miSubmit")).Enabled);
        Assert.Single(Directory.GetFiles(gReports));

        gServer = Servers.StartErrorReportServer(ServerFolder(), "");
        // The report saved by the failed try is what reaches the server. Afterwards submit is
        // disabled, and the first message is the progress note, not the error.
        DialogWatcher Sent = ShowAndSubmit(new SubmitError { HostApplicationDataFolder = gFolder, ApplicationName = "FTPClientPocket", ApplicationVersion = "1.0.0.0" }, "Thank you");
        Assert.StartsWith("Data being submitted", Sent.Messages[0]);
        Assert.False(((MenuItem)Servers.Get(gReport, "miSubmit")).Enabled);
        Assert.Contains("crash 0", File.ReadAllText(Directory.GetFiles(ServerFolder())[0]));
    }
}
