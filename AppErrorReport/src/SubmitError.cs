using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DataTransfer;
using DataTransfer.Client;

namespace AppErrorReport
{
    public class SubmitError : Constants
    {
        public const string gServerIP = "errorreport.solreren.example";

        internal delegate void BoolCB(bool WasSuccefull);

        private int gServerPort = 4501;

        private DTClient gDTClient;
        private bool gCloseAppWhenDone;
        private bool gSendtReportsAllOk = false;
        private bool gHasDoneBackgroundCheck = false;
        private string gUpdateURL = null;
        private string gHostAppDataFolder = null;
        private string gApplicationName = null;
        private string gApplicationVersion = null;
        private SimpleXML gSXMLErrorReports = null;
        private string[] gReportFiles = null;
        private Constants.eReturnUpdateType gUpdateType;
 
        internal event BoolCB gOnSubmitCompletion;


        public SubmitError()
        {
            gHasDoneBackgroundCheck = false;
        }
  

        public string HostApplicationDataFolder
        {
            get
            {
                return gHostAppDataFolder;
            }
            set
            {
                gHostAppDataFolder = value;

                // Setting this property creates the "ErrorReports" subfolder. The folder must be
                // set before AddExeception, which saves into it.
                string Folder = gHostAppDataFolder + "\\ErrorReports";
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }
            }
        }

        /// <summary>
        /// If true application will close after the if finish the reporting opration
        /// </summary>
        public bool CloseApplicationWhenDone
        {
            get
            {
                return gCloseAppWhenDone;
            }
            set
            {
                gCloseAppWhenDone = value;
            }
        }

        /// <summary>
        /// If the server has a new application vesion this var should contain  the URL for updateing
        /// </summary>
        public string UpdateURL
        {
            get
            {
                return gUpdateURL;
            }
            set
            {
                gUpdateURL = value;
            }
        }

        /// <summary>
        /// Check if theier was a update from the server
        /// </summary>
        public Constants.eReturnUpdateType UpdateType
        {
            get
            {
                return gUpdateType;
            }
            set
            {
                gUpdateType = value;
            }
        }

        /// <summary>
        /// Name of the application
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return gApplicationName;
            }
            set
            {
                gApplicationName = value;
            }
        }
        /// <summary>
        /// Version of application
        /// </summary>
        public string ApplicationVersion
        {
            get
            {
                return gApplicationVersion;
            }
            set
            {
                gApplicationVersion = value;
            }
        }

        internal BoolCB cbDoneWithSubmition
        {
            get
            {
                return gOnSubmitCompletion;
            }
            set
            {
                gOnSubmitCompletion = value;
            }
        }
        
     
        /// <summary>
        /// Checks to see if theier is any files to report to the server
        /// If the are it tryes to send them without interupting the
        /// end user
        /// </summary>
        public void BackgroundCheckForOldFiles() 
        {
            // This is false when there is no folder, no "*.erf2" files, or no valid report in
            // them. In those cases nothing is sent.
            bool foundfiles = InternalBackgroundCheckForOldFiles();

            if (!foundfiles)
            {
                return;
            }
            
            //we found some files

            SendErrorReport(false);
        }

        /// <summary>
        /// Adds a new exception to the error report file
        /// </summary>
        /// <param name="e">The exception</param>
        /// <param name="ExtraInformation">Any extra information that would be needed, like if there is a file that was been loaded when the exception 
        /// happend etc</param>
        public void AddExeception(Exception e,string ExtraInformation)
        {
            // Each exception is saved in its own file with a random name, so earlier reports are
            // never overwritten.
            stErrorReport ER;
            ER = new stErrorReport();
            ER.ApplicationName = gApplicationName;
            ER.ApplicationVersion = gApplicationVersion;
            // This is the local time in the current culture's format, stored as text.
            ER.DateOfError = System.DateTime.Now.ToString();
            ER.ExtraInformation = ExtraInformation;
            ER.Execption = e.ToString();

            string FullFolder = gHostAppDataFolder + "\\ErrorReports";
            string FileName = AppErrorReportFile.GetRandomErrorReportFileName(FullFolder);
            AppErrorReportFile.SaveFile(FileName,ER);

        }

        /// <summary>
        /// Adds a new exception to the error report file
        /// </summary>
        /// <param name="e">The exception</param>
        /// <param name="ExtraInformation">Any extra information that would be needed, like if there is a file that was been loaded when the exception 
        /// happend etc</param>
        /// <param name="CultureOfMachine">Culture of the machine</param>
        public void AddExeception(Exception e, string ExtraInformation, string CultureOfMachine)
        {
            stErrorReport ER;
            ER = new stErrorReport();
            ER.ApplicationName = gApplicationName;
            ER.ApplicationVersion = gApplicationVersion;
            ER.DateOfError = System.DateTime.Now.ToString();
            ER.ExtraInformation = ExtraInformation;
            // This is the only difference from the other overload, which leaves CultureOfMachine
            // unset.
            ER.CultureOfMachine = CultureOfMachine;
            ER.Execption = e.ToString();

            string FullFolder = gHostAppDataFolder + "\\ErrorReports";
            string FileName = AppErrorReportFile.GetRandomErrorReportFileName(FullFolder);
            AppErrorReportFile.SaveFile(FileName, ER);

        }
   
        /// <summary>
        /// Send report to the server
        /// </summary>
        /// <param name="ShowGUI">IF true the user will be shows some gui about what is
        /// going on. USERS SHOULD NOT BE SHOWS ANY GUI FOR
        /// THIS IN A PRODUCTION ENVIRMONT!
        /// </param>
        public void SendErrorReport(bool ShowGUI)
        {
            // This loads the saved reports into gSXMLErrorReports once until they are sent. A
            // later call reuses what was loaded and does not pick up files written since.
            if (!gHasDoneBackgroundCheck)
            {
                InternalBackgroundCheckForOldFiles();
            }
            // With no saved report there is nothing to send, which the app is told as when the
            // server can't be reached.
            if (gSXMLErrorReports == null)
            {
                if (gOnSubmitCompletion != null)
                {
                    gOnSubmitCompletion.Invoke(false);
                }
                return;
            }
            if (ShowGUI)
            {
                VisualReportError VRE = new VisualReportError(this);
                VRE.Text = "Report Error in: " + gApplicationName;
                VRE.cbOnSubmitError = new VisualReportError.VoidCB(SubmitErrorReports);
                VRE.cbOnShowError = new VisualReportError.VoidCB(cbShowExecptionData);
                VRE.cbOnExtraInfo = new VisualReportError.ParmString(cbOnExtraInfo);
                
                // This is modal: the closing check below runs only after the user has dismissed
                // the dialog.
                VRE.ShowDialog();

                // When the GUI is shown, the app exits right after the dialog closes, even if a
                // send is still in progress. Without the GUI, the exit happens in
                // cbClientOnDisconnect instead.
                if (gCloseAppWhenDone)
                {
                    KillApp();
                }

            }
            else 
            {
                SubmitErrorReports();
            }
            
        }

         #region Internal GUI-clibbacks

        /// <summary>
        /// The user's text is appended to every queued report, not just the newest one.
        /// </summary>
        void cbOnExtraInfo(string ExtraInfo)
        {
            //update the Extra Info with what the user writed

            int cnt = gSXMLErrorReports.Count;
            string Exi;
            for (int i = 0; i < cnt; i++)
            {
                Exi = gSXMLErrorReports.GetItemString(i, "ExtraInformation");
                // A missing value is treated as empty, so the user text is still added.
                if (string.IsNullOrEmpty(Exi))
                {
                    Exi = "";
                }
                Exi = Exi + "\nInfo provided by end user:" + ExtraInfo;
                gSXMLErrorReports.SetItemString(i, "ExtraInformation", Exi);
            }
        }


        void cbShowExecptionData()
        {
            // This rebuilds the reports from the loaded XML, so it shows any extra info the user
            // has already added.
            stErrorReport[] Reports = AppErrorReportFile.GetErrorReportsFromSXML(ref gSXMLErrorReports);
            
            string Data = "";

            int cnt = Reports.Length;
            for (int i = 0; i < cnt; i++)
            {
                Data = Data + "\n";

                Data = Data + "ApplicationName: " + Reports[i].ApplicationName + "\n";
                Data = Data + "ApplicationVersion: " + Reports[i].ApplicationVersion + "\n";
                // Empty fields are left out of the preview. Name and version are always listed,
                // even when empty.
                if (Reports[i].CultureOfMachine != null && Reports[i].CultureOfMachine.Length > 0)
                {
                    Data = Data + "CultureOfMachine: " + Reports[i].CultureOfMachine + "\n";
                }
                
                if (Reports[i].DateOfError != null && Reports[i].DateOfError.Length > 0)
                {
                    Data = Data + "DateOfError: " + Reports[i].DateOfError + "\n";
                }
                if (Reports[i].Execption != null && Reports[i].Execption.Length > 0)
                {
                    Data = Data + "Execption: " + Reports[i].Execption + "\n";
                }
                if (Reports[i].ExtraInformation != null && Reports[i].ExtraInformation.Length > 0)
                {
                    Data = Data + "ExtraInformation: " + Reports[i].ExtraInformation + "\n";
                } 
                
            }

            MessageBox.Show(Data,"Data being submitted");
        }
        #endregion


        #region Network

        void SubmitErrorReports()
        {
            gDTClient = new DTClient();

            gDTClient.cbDataRecived = new DTClient.DataRecived(cbClientOnRecive);
            gDTClient.cbOnConnect = new DTClient.OnConnectDisconnect(cbClientOnConnect);
            gDTClient.cbOnDisconnect =new DTClient.OnConnectDisconnect(cbClientOnDisconnect);
            gDTClient.cbOnError = new DTClient.OnError(cbClientOnError);
            // This is reset on every attempt, so a confirmation from an earlier connection cannot
            // cause the deletion of files that have not been confirmed.
            gSendtReportsAllOk = false;

            // The result arrives later through the callbacks set above. This method returns before
            // anything has been sent.
            gDTClient.Connect(gServerIP, gServerPort);
        }


        /// <summary>
        /// No reports are deleted here, so they are kept for a later attempt.
        /// </summary>
        void cbClientOnError(DataTransfer.Constants.stErrorDetail TheError)
        {
            //theier was a error, usually because the computer could not connect to the server

            // as we where not able to submit the reports tell the app we have done all that we can
            if (gOnSubmitCompletion != null)
            {
                gOnSubmitCompletion.Invoke(false);
            }
        }


        void cbClientOnConnect()
        {
            // we are connected to the server

            string ReportsXMLData = gSXMLErrorReports.ToString();


            // The "NewCrash2" form carries the application name and version ahead of the XML. The
            // older "NewCrash" form, with XML only, is used when either value is missing.
            if (!IsStringEmty(ApplicationName) && !IsStringEmty(ApplicationVersion))
            {
                gDTClient.SendString("NewCrash2:" + ApplicationName + ":" + ApplicationVersion + ":" + ReportsXMLData);
            }
            else
            {
                gDTClient.SendString("NewCrash:" + ReportsXMLData);
            }

        }
  
        /// <summary>
        /// If the connection fails, only cbClientOnError runs, so the app is not closed from here
        /// in that case.
        /// </summary>
        void cbClientOnDisconnect()
        {
            //Disconnected

            //allok was returned 
            if (gSendtReportsAllOk)
            {
                // Files are deleted only after the server has confirmed receipt. If the connection
                // drops before a reply, the reports are kept and sent again later. Once sent they
                // are forgotten, so the next send loads the reports saved since.
                gSXMLErrorReports = null;
                gHasDoneBackgroundCheck = false;
                DeleteOldReports();
            }
            if (gCloseAppWhenDone)
            {
                KillApp();
            }
        }

        void cbClientOnRecive(byte[] pData)
        {
            //Client got message

            string Data = gDTClient.GetStringFromBytes(pData);

            // The server's first reply ends the exchange. Completion is raised and the connection
            // is closed, whatever the reply was.
            if (Data.Equals("allok"))
            {
                // This flag is read in cbClientOnDisconnect. Only a reply of "allok", "AppUpdate"
                // or "AppInfo" lets the local report files be deleted.
                gSendtReportsAllOk = true;
            }
            else if (Data.StartsWith("AppUpdate"))
            {
                // The reply is "AppUpdate:" followed by the URL, so the prefix and its colon are
                // cut off. For example, "AppUpdate:x" becomes "x". A bare "AppUpdate" with no
                // colon is shorter than the prefix, so Remove throws here.
                gUpdateURL = Data.Remove(0,("AppUpdate:").Length);
                gUpdateType = eReturnUpdateType.ApplicationUpdate;
                gSendtReportsAllOk = true;
                // An empty URL after the prefix still counts as receipt, but it reports NoUpdate
                // to the application.
                if (gUpdateURL == null)
                {
                    gUpdateType = eReturnUpdateType.NoUpdate;
                }
                else if (gUpdateURL.Length == 0)
                {
                    gUpdateType = eReturnUpdateType.NoUpdate;
                }

            }
            else if (Data.StartsWith("AppInfo"))
            {
                // This is handled the same way as AppUpdate: the text after "AppInfo:" is stored
                // in UpdateURL, and the type is set to ApplicationUpdate unless that text is
                // empty.
                gUpdateURL = Data.Remove(0, ("AppInfo:").Length);
                gUpdateType = eReturnUpdateType.ApplicationUpdate;
                gSendtReportsAllOk = true;
                if (gUpdateURL == null)
                {
                    gUpdateType = eReturnUpdateType.NoUpdate;
                }
                else if (gUpdateURL.Length == 0)
                {
                    gUpdateType = eReturnUpdateType.NoUpdate;
                }
            }
            else
            {
                // For any other reply, the reports are not marked as received, so their files stay
                // on disk for the next run.
                gUpdateType = eReturnUpdateType.NoUpdate;
            }

            // the server answered, tell the app we are done
            if (gOnSubmitCompletion != null)
            {
                gOnSubmitCompletion.Invoke(true );
            }

            gDTClient.CloseConnection();
        }
    
        #endregion
    
        bool InternalBackgroundCheckForOldFiles()
        {
            // This is set first, so a folder that is missing or empty still counts as checked.
            gHasDoneBackgroundCheck = true;
            //get files

            string FullFolder = gHostAppDataFolder + "\\ErrorReports";
            if (!Directory.Exists(FullFolder))
            {
                return false;
            }

            string[] Files = Directory.GetFiles(FullFolder, "*.erf2");

            if (Files == null || Files.Length == 0)
            {
                return false;
            }
            gReportFiles = Files;

            // Reports are appended to any that were loaded before. Calling this twice on one
            // instance would queue the same files twice.
            if (gSXMLErrorReports == null)
            {
                gSXMLErrorReports = new SimpleXML();
            }

            foreach (string s in Files)
            {
                stErrorReport[] SubItem;
                
                SubItem = AppErrorReportFile.LoadFile(s);

                uint SnCnt = (uint)SubItem.Length;
                for (int i = 0; i < SnCnt; i++)
                {
                    // Invalid entries are skipped here but not deleted. Their file is still
                    // removed by DeleteOldReports once a send succeeds.
                    if (AppErrorReportFile.IsValidErrorReport(SubItem[i]))
                    {
                        AppErrorReportFile.GetSXMLString(ref gSXMLErrorReports,SubItem[i]);
                    }
                }
            }

            if (gSXMLErrorReports.Count == 0)
            {
                return false;
            }

            return true;
        }


        void KillApp()
        {
            Application.Exit();
        }

        void DeleteOldReports()
        {
            string FullFolder = gHostAppDataFolder + "\\ErrorReports";
            if (!Directory.Exists(FullFolder))
            {
                return ;
            }

            // This removes the "*.erf2" files that were loaded; one written after them stays until
            // it is sent.
            string[] Files = gReportFiles;

            if (Files == null || Files.Length == 0)
            {
                return ;
            }

            foreach (string s in Files)
            {
                try
                {
                    File.Delete(s);
                }
                catch 
                { 
                }
            }
        }

        bool IsStringEmty(string Text)
        {
            if (Text == null)
            {
                return true;
            }
            if (Text.Length == 0)
            {
                return true;
            }
            return false;
        }
    }
}
