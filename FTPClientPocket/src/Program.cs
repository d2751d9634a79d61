/*
 * Starts the application by running MainWindow, after hooking a handler that builds an error
 * report for unhandled exceptions.
 */
using System;
using System.Windows.Forms;

namespace FTP_Client_Pocket
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        [MTAThread]
        static void Main()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered before Application.Run so exceptions raised while the main window runs
            // reach the handler.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);

            Application.Run(new MainWindow());
        }

        static void OnUnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            if (ex != null)
            {
                AppErrorReport.SubmitError m_Error = new AppErrorReport.SubmitError();
                // Report data is kept under the user's application data folder.
                m_Error.HostApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\www.SolreRen.com";
                m_Error.ApplicationName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                m_Error.ApplicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                m_Error.CloseApplicationWhenDone = true;
                m_Error.AddExeception(ex, "UnhandledExceptionCatcher", System.Reflection.Assembly.GetExecutingAssembly().GetName().CultureInfo.ToString());
                // When the runtime is terminating, the report is built but not sent; only
                // non-terminating exceptions call SendErrorReport.
                if (e.IsTerminating == false)
                {
                    m_Error.SendErrorReport(true);
                }
            }
        }
    }

}
