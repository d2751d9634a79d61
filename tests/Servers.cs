using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the servers from Debian's packages (and the error-report stand-in), on 127.0.0.1 unless
/// an address is given, and reaches the private members of the forms under test.
/// </summary>
static class Servers
{
    public static string NewFolder()
    {
        string Folder = Path.Combine(Path.GetTempPath(), "ftpcp_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        return Folder;
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return Port;
    }

    /// <summary>
    /// Runs /usr/bin/python3 with the arguments and waits until the port takes connections.
    /// </summary>
    public static Process StartPython(string Arguments, int Port, string Address = "127.0.0.1")
    {
        Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", Arguments) { WorkingDirectory = "/", UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient(Address, Port).Close();
                return p;
            }
            catch
            {
                Thread.Sleep(100);
            }
        }
        throw new Exception("server did not start: " + Arguments);
    }

    public static Process StartFtp(string Folder, int Port, string Address = "127.0.0.1")
    {
        return StartPython("-m pyftpdlib -i " + Address + " -p " + Port + " -w -d " + Folder + " -u user -P secret", Port, Address);
    }

    /// <summary>
    /// pyftpdlib with its data connections sending at most WriteLimit bytes a second.
    /// </summary>
    public static Process StartSlowFtp(string Folder, int Port, string Address, int WriteLimit)
    {
        return StartPython("-c \"from pyftpdlib import authorizers, handlers, servers; a = authorizers.DummyAuthorizer(); a.add_user('user', 'secret', '" + Folder + "', perm='elradfmwMT'); "
            + "handlers.ThrottledDTPHandler.write_limit = " + WriteLimit + "; handlers.FTPHandler.authorizer = a; handlers.FTPHandler.dtp_handler = handlers.ThrottledDTPHandler; "
            + "servers.FTPServer(('" + Address + "', " + Port + "), handlers.FTPHandler).serve_forever()\"", Port, Address);
    }

    public static Process StartHttp(string Folder, int Port)
    {
        return StartPython("-m http.server " + Port + " --bind 127.0.0.1 -d " + Folder, Port);
    }

    public static Process StartErrorReportServer(string Folder, string Extra)
    {
        string Script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ErrorReportServer.py"));
        return StartPython(Script + " " + Folder + " 4501 " + Extra, 4501);
    }

    public static void Stop(Process p)
    {
        try { p.Kill(); p.WaitForExit(); } catch { }
    }

    public static object Get(object Target, string Field)
    {
        Type t = Target.GetType();
        while (t.GetField(Field, BindingFlags.NonPublic | BindingFlags.Instance) == null)
            t = t.BaseType;
        return t.GetField(Field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Target);
    }

    public static object Call(object Target, string Method, params object[] Args)
    {
        return Target.GetType().GetMethod(Method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Target, Args);
    }

    /// <summary>
    /// Waits up to ten seconds for the condition.
    /// </summary>
    public static bool WaitFor(Func<bool> Condition)
    {
        for (int i = 0; i < 200 && !Condition(); i++)
            Thread.Sleep(50);
        return Condition();
    }
}

/// <summary>
/// While it lives, a timer on the test's thread closes each message box that opens (keeping its
/// text in Messages) and hands every other new dialog to Handle once, after the tick (a timer
/// does not tick again while its handler runs a dialog).
/// </summary>
class DialogWatcher : IDisposable
{
    public System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
    System.Collections.Generic.List<System.Windows.Forms.Form> gSeen = new System.Collections.Generic.List<System.Windows.Forms.Form>();
    System.Windows.Forms.Timer gTimer = new System.Windows.Forms.Timer();
    Action<System.Windows.Forms.Form> gHandle;
    public Action<string> Closed;
    /// <summary>
    /// When set, what each message box answers; else it is closed.
    /// </summary>
    public System.Windows.Forms.DialogResult Answer = System.Windows.Forms.DialogResult.None;

    public DialogWatcher(Action<System.Windows.Forms.Form> Handle)
    {
        gHandle = Handle;
        gTimer.Interval = 100;
        gTimer.Tick += Tick;
        gTimer.Start();
    }

    void Tick(object sender, EventArgs e)
    {
        foreach (System.Windows.Forms.Form f in new System.Collections.ArrayList(System.Windows.Forms.Application.OpenForms))
        {
            if (gSeen.Contains(f) || !f.Visible)
                continue;
            gSeen.Add(f);
            if (f.GetType().Name == "MessageBoxForm")
            {
                Messages.Add(f.Text + ": " + Servers.Get(f, "msgbox_text"));
                if (Answer != System.Windows.Forms.DialogResult.None)
                    f.DialogResult = Answer;
                else
                    f.Close();
                if (Closed != null)
                    Closed(Messages[Messages.Count - 1]);
            }
            else if (gHandle != null)
                f.BeginInvoke(gHandle, f);
        }
    }

    public void Dispose()
    {
        gTimer.Stop();
        gTimer.Dispose();
    }
}
