/*
 * Runs an FTP client session over one control socket plus a separate data connection for each
 * listing or transfer. Commands go through SendCommand, which writes one line and then waits in
 * ReadReply for the numbered reply. A data connection is set up in active mode, where the client
 * listens and sends PORT, or in passive mode, where it sends PASV and connects out. A failed
 * listing switches to the other mode until gCmdRetryTimes passes MaxCmdRetryTimes. Transfers are
 * prepared on the caller's thread, and then a worker thread moves bytes between the data socket
 * and gFileStream, reads the closing reply, clears gIsLocked and fires the done callback.
 * InternalConnect has to run first, because it opens gClientSocket and sets gConnected, and
 * SendCommand needs both before it reads a reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using SolreRen.UtilityClasses;

//A extra type of data connection is used Active mode PORT data connection and Passive mode PASV data connection 
//They need to be ran in a separate thread and depend on the sockets to be blocking and wait until the other
//end disconnects.

namespace FTP_Library
{
    /// <summary>
    /// Connection, transfer and timer state all live in instance fields. The caller's thread, the
    /// worker threads and the timer callbacks read and write these fields without locks, so a
    /// second listing or transfer started while one runs would overwrite the same socket, stream
    /// and counters. gIsLocked is the flag that the transfer paths clear when a job ends.
    /// </summary>
    public class Internals
    {
        //Function that is "exported" to the user of the instance
        internal event FTPConnectionError eConnError;
        /// <summary>
        /// Carries both console text and debug text. FireConsoleCallback and FireDebugCallback skip
        /// it when it is null.
        /// </summary>
        internal event FTPConsolePrint eConsolePrint;
        internal event FileProgress eFileProgress;
        /// <summary>
        /// Invoked directly, with no null check, at the end or abort of every upload and download,
        /// so it must be set before a transfer starts.
        /// </summary>
        internal event FileUploadOrDownloadDone eFileUploadOrDownloadDone;
        /// <summary>
        /// Asked before a local or remote file is replaced. It is called without a null check, and
        /// a false answer cancels the transfer with done(false).
        /// </summary>
        internal event OverWriteExistingFiles eOverWriteFiles;


        //private class variables
        private byte[] gByteBuffer = new byte[BLOCK_SIZE];
        /// <summary>
        /// Number of listing failures allowed before the error callback fires. Active and passive
        /// listings both increment gCmdRetryTimes, and each failure switches to the other mode.
        /// </summary>
        private const int MaxCmdRetryTimes = 3;
        private static int BLOCK_SIZE = 512;
        private Encoding ASCII = Encoding.ASCII;
        /// <summary>
        /// Listening socket that the server connects back to in active mode. It is started before
        /// PORT is sent and stopped after the data connection ends.
        /// </summary>
        private TcpListener gActiveModeListener = null;
        private Thread gActiveModeListenThread = null;
        private TcpClient TempTcpClient = null;
        /// <summary>
        /// These three remember the arguments of the last passive download so
        /// PassiveModeDownloadWorker can restart the same job in active mode.
        /// </summary>
        private string gRemoteFileName;
        private string gLocalFileName;
        private bool gResumePreviusDwnOrUpload;
        private string gRemoteHost;
        private string gRemoteUser;
        private string gRemotePass;
        private int gRemotePort;
        internal string gCurrentDirectoy;
        /// <summary>
        /// Countdown that spaces out buffer-size changes. cbDoPogressReport only re-measures the
        /// size when it reaches 0, then sets it to 5.
        /// </summary>
        private int gReciveTimesSinceLastBufferSizeTime=0;
        /// <summary>
        /// Reply text that ReadReply received past the end of one reply. The next ReadReply starts
        /// from it.
        /// </summary>
        private string gReplyLeftOver = "";

        //private Vars, Connection
        internal Socket gClientSocket = null;
        private Socket gTempSocket=null;
        /// <summary>
        /// Time of the last received data or progress report. Timer_CallBack compares it against
        /// the clock to decide on a timeout.
        /// </summary>
        private DateTime gLastDataRecived;
        /// <summary>
        /// Watchdog timer. Blocking loops arm it with a one-second period and disarm it when they
        /// finish.
        /// </summary>
        private System.Threading.Timer gTime;
        internal bool gDebug = false;   //Used to print debug text when true
        internal bool gConnected;
        /// <summary>
        /// Busy flag. InternalConnect sets it while logging in, and every transfer path clears it
        /// when it finishes or gives up.
        /// </summary>
        internal bool gIsLocked;
        internal bool gIsCurrentlyDownloading;
        /// <summary>
        /// Hand-off between the progress timer thread, which sets the flag and gNewBufferSize, and
        /// the worker loop, which swaps gByteBuffer between socket calls.
        /// </summary>
        private bool gGetNewBufferSize=false;
        private int gNewBufferSize;
        internal bool gAutomaticBufferSizeAdjustment=true;
        private long gTotalBytesRecived;
        private long gTotalBytesSent;
        private int gCmdRetryTimes=0;
        private eIPAddressType gRemoteAddressType;
        /// <summary>
        /// Latch that makes FireErrorCallback act only on the first error after InternalConnect
        /// resets it.
        /// </summary>
        private bool gCriticalErrorClosing;
        
        //Private vars, File IO
        private Thread gWorkerThread = null;
        private Socket gWorkerSocket = null;
        private FileStream gFileStream = null;
        /// <summary>
        /// Expected size of the current file: the remote SIZE result for downloads (-1 when the
        /// server answers 550), the local length for uploads.
        /// </summary>
        internal long gTargetFileSize;
        /// <summary>
        /// Bytes of the current file done so far. It starts at the resume offset, so progress
        /// reports count the part already present.
        /// </summary>
        internal long gBytesRecivedorSent;
        internal TimeLeft gTimeLeft;
        /// <summary>
        /// Progress report period in milliseconds. 0 means no progress timer is created for a
        /// transfer.
        /// </summary>
        internal int gProgressReportTime = 0;
        private System.Threading.Timer gCallbackTimer;
        private eRemoteSystemType gRemoteSystemType;
        internal eFTPMode gFTPMode;
        /// <summary>
        /// One-entry listing holding a ".." folder. Failed listings return it, so a caller always
        /// gets an array and never a null.
        /// </summary>
        internal stDirItem[] gBadDir;

        public Internals()
        {
            gRemoteSystemType = eRemoteSystemType.Unkown;
            gFTPMode = eFTPMode.Unkown;
            gTimeLeft = new TimeLeft();
            // The watchdog timer is created stopped and is only started around blocking reads.
            gTime = new Timer(Timer_CallBack, null, Timeout.Infinite, 0);
            // With nothing opened yet, CleanUp only stops the watchdog and resets the flags and
            // the reply left-over.
            CleanUp();
            gRemoteHost = "";
            gRemoteUser = "";
            gRemotePass = "";
            gRemotePort = 21;
            gGetNewBufferSize=false;
            gProgressReportTime = 0;
            gAutomaticBufferSizeAdjustment = true;
            // gBadDir is built once here and shared by every failed listing, so a caller that
            // changes its entry changes it for later failures too.
            gBadDir = new stDirItem[1];
            gBadDir[0].Date = DateTime.Now.ToString();
            gBadDir[0].FileSize = 0;
            gBadDir[0].IsFolder = true;
            gBadDir[0].Name="..";
        }

        /// <summary>
        /// Running totals for the whole object. They include control replies, listings and file
        /// data, and they are never reset, not even by CleanUp.
        /// </summary>
        public long DataRecived
        {
            get { return gTotalBytesRecived; }
        }

        public long DataSent
        {
            get { return gTotalBytesSent; }
        }

        /// <summary>
        /// These properties assign the event fields directly, so setting one replaces any handler
        /// already attached rather than adding to it.
        /// </summary>
        public FileUploadOrDownloadDone cbFileUploadOrDownloadDone
        {
            get { return eFileUploadOrDownloadDone; }
            set { eFileUploadOrDownloadDone = value; }
        }

        public FileProgress cbFileProgress
        {
            get { return eFileProgress; }
            set { eFileProgress = value; }
        }

        public FTPConnectionError cbConnectionError
        {
            get { return eConnError; }
            set { eConnError = value; }
        }

        public FTPConsolePrint cbConsolePrint
        {
            get { return eConsolePrint; }
            set { eConsolePrint = value; }
        }

        public OverWriteExistingFiles cbOverWriteFiles
        {
            get { return eOverWriteFiles; }
            set { eOverWriteFiles = value; }
        }

        /// <summary>
        /// Builds the PORT command for active mode. The scan over the host's addresses stops at the
        /// first one whose type matches gRemoteAddressType. Otherwise the last address that is
        /// neither LocalNoDHCP nor IPV6 is kept, and index 0 is used when none qualifies.
        /// PortNumber stays -1 when the host has no addresses or the chosen one does not split into
        /// four dotted parts, and every caller checks for -1.
        /// </summary>
        private stActiveModePort GetActivePortIPString()
        {
            // -1 is the failure marker that callers test before opening a listener.
            stActiveModePort ReturnVal = new stActiveModePort();
            ReturnVal.PortNumber = -1;
            String strHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
            IPAddress[] Hosts = ipEntry.AddressList;
            int UsedIPIndex;

            if (Hosts == null || Hosts.Length == 0)
                return ReturnVal;
            
            UsedIPIndex=0;
            for (int a = 0; a < Hosts.Length; a++)
            {
                eIPAddressType Type = UtilFunctions.GetIPAddressType(Hosts[a].ToString());
                FireDebugCallback("GetActivePortIPString found nix " + a + " '" + Hosts[UsedIPIndex].ToString()              
                                                 + "' and set to type " + Type.ToString());

                if (gRemoteAddressType==Type) 
                {
                    FireDebugCallback("GetActivePortIPString choose to use NIX " + a + " " + Hosts[a].ToString());
                    UsedIPIndex=a;
                    break;
                }
                else if (Type != eIPAddressType.LocalNoDHCP && Type != eIPAddressType.IPV6)
                {
                    FireDebugCallback("GetActivePortIPString choose a backup NIX  " + a + " " + Hosts[a].ToString());
                    UsedIPIndex=a;
                }
             }

            FireDebugCallback("GetActivePortIPString will use nix " + Hosts[UsedIPIndex].ToString() );

            // Only a dotted IPv4 text gives four parts, so an IPv6 choice ends here with
            // PortNumber -1.
            string[] IPAddress = Hosts[UsedIPIndex].ToString().Split('.');
            if (IPAddress == null||IPAddress.Length!=4)
                return ReturnVal;

            // The port is picked at random: a1 is 5 to 19 and b1 is 1 to 199, giving ports 1281 to
            // 5063. For example, a1=7 and b1=42 send ",7,42" and listen on 7*256+42 = 1834. The
            // PORT fields and the listener must use the same pair, or the server would connect to
            // a port nobody listens on.
            Random IPPort1 = new Random();
            int a1 = IPPort1.Next(5, 20);
            int b1 = IPPort1.Next(1, 200);
            ReturnVal.PortMsg = "PORT " + IPAddress[0] + "," + IPAddress[1] + "," + IPAddress[2] + "," + IPAddress[3]
                                 + "," + a1 + "," + b1;

            ReturnVal.PortNumber = (a1 * 256) + b1;
            ReturnVal.IP = Hosts[UsedIPIndex];
            return ReturnVal;
        }

        /// <summary>
        /// Lists a remote folder over an active data connection. It changes directory, listens,
        /// sends PORT and then LIST, accepts the server's connection and reads text until the
        /// listing ends. The text is then handed to a parser chosen by the SYST result. A refused
        /// PORT stops the listener and hands the job to PassiveModeGetFolderList, and that method
        /// can hand it back, so the two alternate until gCmdRetryTimes exceeds 3. The fourth
        /// failure reports an error and returns gBadDir.
        /// </summary>
        internal stDirItem[] ActiveModeGetFolderList(string DirectoryPath)
        {
            stFTPCmdReturn FTPReturn;
            string ReciveData;
            int BytesRecived;
            stActiveModePort PortNr;
            stDirItem[] ReturnVal;

            // LIST below has no path argument, so the listing is of whatever folder this CWD made
            // current.
            InternalChangeDir(DirectoryPath);
            PortNr = GetActivePortIPString();
            if (PortNr.PortNumber != -1)
            {
                gActiveModeListener = new TcpListener(PortNr.IP, PortNr.PortNumber);
                gActiveModeListener.Start();
                // The 500 ms pause gives the server time before ReadReply starts waiting for the
                // PORT answer.
                FTPReturn = SendCommand(PortNr.PortMsg, 500);
            }
            else
            {
                FTPReturn.ReturnCode = 500;
                FTPReturn.ReturnText = "Failed to generate a proper active mode connection string";
            }


            // Only these codes count as a usable PORT. A failed port string is given code 500
            // above so it takes the same fallback path.
            switch (FTPReturn.ReturnCode)
            {
                case 200:
                case 202:
                case 220:
                case 226:
                case 250:
                    break;
                default:
                    if (gActiveModeListener != null)
                    {
                        gActiveModeListener.Stop();
                        gActiveModeListener = null;
                    }
                    gCmdRetryTimes++;
                    if (gCmdRetryTimes > MaxCmdRetryTimes)
                    {
                        FireErrorCallback(eFTPConnectionErrors.Unkown, FTPReturn, "");
                        return gBadDir;
                    }
                    else
                    {
                        FireDebugCallback("ActiveModeGetFolderList failed to start getting dir:" + FTPReturn.ReturnCode + " MSG: " + FTPReturn.ReturnText);
                        FireConsoleCallback("There was a error in trying to get directory listing via active mode, going to try passive mode");
                        return (PassiveModeGetFolderList(DirectoryPath));
                    }
            }
            
            // The first mode that works is kept when the mode was still unknown, so later listings
            // and transfers go straight to it.
            if (gFTPMode == eFTPMode.Unkown)
                gFTPMode = eFTPMode.Active;

            // The server opens the data connection only after LIST, so AcceptTcpClient is called
            // afterwards and blocks until it arrives.
            FTPReturn = SendCommand("LIST");
            TempTcpClient = gActiveModeListener.AcceptTcpClient();
            BytesRecived=0;
            ReciveData = "";

            // The watchdog is armed before the blocking receive loop. If 15 seconds pass without
            // data, Timer_CallBack closes the control socket.
            gLastDataRecived = DateTime.Now;
            gTime.Change(1000, 1000);
            while (true)
            {
                try
                {
                    BytesRecived = TempTcpClient.Client.Receive(gByteBuffer, gByteBuffer.Length,SocketFlags.None);
                    ReciveData += ASCII.GetString(gByteBuffer, 0, BytesRecived);
                }
                catch (Exception ex)
                {
                    FireErrorCallback(eFTPConnectionErrors.ErrorRecivingData, ex.Message);
                    return gBadDir;
                }
                gLastDataRecived = DateTime.Now;

                // The listing is taken as complete when the text ends in a newline and nothing
                // more is buffered, or when the server closes the connection and a receive returns
                // 0.
                if ((ReciveData.EndsWith("\n") && TempTcpClient.Client.Available == 0) || BytesRecived == 0)
                    break;
            }
            //Stop Timeout timer
            gTime.Change(Timeout.Infinite, 0);

            gActiveModeListener.Stop();
            gActiveModeListener = null;
            TempTcpClient.Close();
            // Counts characters, which equal bytes here because the text was decoded as ASCII.
            gTotalBytesRecived += ReciveData.Length;
            // The server's closing reply to LIST is read, as the passive listing does.
            ReadReply();

            try
            {
                // Unknown systems use the Windows parser, the same as Windows servers. A parser
                // exception turns into gBadDir.
                switch (gRemoteSystemType)
                {
                    case eRemoteSystemType.Windows:
                        ReturnVal = DirectoryStringParser.ParseWindows(ReciveData);
                        break;
                    case eRemoteSystemType.UNIX_TypeL8:
                        ReturnVal = DirectoryStringParser.ParseUnixL8(ReciveData);
                        break;
                    default:
                        ReturnVal = DirectoryStringParser.ParseWindows(ReciveData);
                        break;
                }
            }
            catch 
            {
                FireConsoleCallback("There was a error in the directly list returned, trying again");
                return gBadDir;
            }
            
            gActiveModeListenThread = null;
            return ReturnVal;
        }

        /// <summary>
        /// Prepares an active-mode download and returns at once. It sets binary type, asks before
        /// replacing an existing local file, and opens the local stream. Then it listens, sends
        /// PORT, reads the remote size, and optionally sends REST before RETR. The bytes themselves
        /// are received on the thread started at the end. Every failure before that thread starts
        /// ends with done(false).
        /// </summary>
        internal void ActiveModeDownload(string RemFileName, string LocFileName, bool Resume)
        {
            SetBinaryMode(true);
            FireConsoleCallback("Downloading file " + RemFileName + " from " + gRemoteHost + "/" + gCurrentDirectoy);
            gIsCurrentlyDownloading=true;

            // An empty local name saves the file under the remote name in the process's current
            // folder.
            if (LocFileName.Length == 0)
                LocFileName = RemFileName;

            long StartPos = 0;
            // Without resume an existing local file is first approved for replacement and then
            // deleted, so the new download does not start on top of old bytes.
            if (!Resume && File.Exists(LocFileName))
            {
                bool Res = eOverWriteFiles(new string[] { LocFileName });
                if (!Res)
                {
                    gIsLocked = false;
                    eFileUploadOrDownloadDone(false);
                    return;
                }
                try
                {
                    File.Delete(LocFileName);
                }
                catch (Exception ex)
                {
                    FireErrorCallback(eFTPConnectionErrors.Unkown, "Failed to delete local file, message given: " + ex.Message);
                    eFileUploadOrDownloadDone(false);
                    return;
                }
            }

            // GetLocalFileStream opens an existing file without truncating it, so in resume mode
            // its Length is the number of bytes already downloaded.
            gFileStream = GetLocalFileStream(LocFileName);
            if (gFileStream == null)
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }

            stActiveModePort PortNr = GetActivePortIPString();
            if (PortNr.PortNumber == -1)
            {
                FireConsoleCallback("Failed to generate a proper active mode connection string");
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }

            // The listener must be running before PORT, because the server may connect as soon as
            // RETR is accepted.
            gActiveModeListener = new TcpListener(PortNr.IP, PortNr.PortNumber);
            gActiveModeListener.Start();
            stFTPCmdReturn FTPReturn = SendCommand(PortNr.PortMsg, 500);

            // A 550 answer to SIZE gives -1 here. The worker and the progress callback then see -1
            // as the target size.
            gTargetFileSize = InternalGetFileSize(RemFileName);
            
            // Resume continues from the local length. For example, a 4096-byte partial file sends
            // "REST 4096", and on a 350 answer the stream seeks to 4096 and the progress counter
            // starts at 4096. Any other answer falls back to a full download from 0.
            if (Resume)
            {
                StartPos = gFileStream.Length;
                if (StartPos > 0)
                {
                    FTPReturn = SendCommand("REST " + StartPos);
                    switch (FTPReturn.ReturnCode)
                    {
                        case 350:
                            break;
                        default:
                            StartPos = 0;
                            break;
                    }
                }
                if (StartPos > 0)
                {
                    FireDebugCallback("seeking to " + StartPos);
                    long r = gFileStream.Seek(StartPos, SeekOrigin.Begin);
                    FireConsoleCallback("new pos=" + r);
                }
            }
            gBytesRecivedorSent = StartPos;
            FTPReturn = SendCommand("RETR " + RemFileName);
            // 125 and 150 both mean the server is opening the data transfer. Any other code closes
            // the stream and the listener, and 550 gets its own console message.
            switch (FTPReturn.ReturnCode)
            {
                case 125:
                case 150:
                    //File ok, transfer starting
                    break;
                default:
                    if (gFileStream != null) gFileStream.Close();
                    if (gActiveModeListener != null) gActiveModeListener.Stop();
                    gIsLocked = false;
                    if (FTPReturn.ReturnCode == 550)
                    {
                        FireConsoleCallback("Cannot upload the remote file " + RemFileName + " server returned a access error");
                        eFileUploadOrDownloadDone(false);
                    }
                    else
                    {
                        FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, FTPReturn, "");
                        eFileUploadOrDownloadDone(false);
                    }
                    return;
            }

            // The timer calls cbDoPogressReport every gProgressReportTime ms on a thread-pool
            // thread. The AutoResetEvent passed as state is not read by that callback.
            if (gProgressReportTime > 0)
            {
                TimerCallback tcb = new TimerCallback(cbDoPogressReport);
                AutoResetEvent ae = new AutoResetEvent(true);
                gCallbackTimer = new System.Threading.Timer(tcb, ae, gProgressReportTime, gProgressReportTime);
            }
            
            // The method returns here while the transfer continues on this thread, and the caller
            // learns the outcome from the done callback.
            gActiveModeListenThread = new Thread(ActiveModeDownloadWorker);
            gActiveModeListenThread.Name = "FTP server - Listen for active connection";
            gActiveModeListenThread.Start();
        }

        /// <summary>
        /// Receives the file on its own thread. It accepts the server's connection and writes each
        /// chunk to gFileStream until a receive returns 0. It then closes the listener, the stream
        /// and the socket, sends a final progress report, and reads the server's closing reply to
        /// decide between done(true) and done(false). A socket error or a disk write error reports
        /// and returns early.
        /// </summary>
        private void ActiveModeDownloadWorker()
        {
        
            // Device sleep is blocked for the transfer and allowed again after the closing reply
            // is read.
            SystemUtils.DisableDeviceSleep();
        
            // gBytesRecivedorSent keeps the resume offset that ActiveModeDownload set.
            gTimeLeft.ClearSampleList();
            // Blocks until the server connects for the RETR sent earlier. The watchdog is not
            // armed yet during this wait.
            TcpClient TempTcpClient = gActiveModeListener.AcceptTcpClient();

            gLastDataRecived = DateTime.Now;
            gTime.Change(1000, 1000);
            while (true)
            {
                int BytesRead = 0;
                try
                {
                    BytesRead = TempTcpClient.Client.Receive(gByteBuffer, gByteBuffer.Length, SocketFlags.None);
                }
                catch (Exception ex)
                {
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, "unexpectedly error: " + ex.Message);
                    return;
                }
                // Data arriving keeps the watchdog off, with or without progress reports.
                gLastDataRecived = DateTime.Now;
               
                try
                {
                    if (gFileStream == null) return;
                    gFileStream.Write(gByteBuffer, 0, BytesRead);
                }
                catch
                {
                    long FreeSpace = SystemUtils.GetDiskFreeBytes(gCurrentDirectoy);
                    if (FreeSpace == -1)
                        FireErrorCallback(eFTPConnectionErrors.CannotWriteToHD, "Failed to write to disk due to a unknown error");
                    else
                        FireErrorCallback(eFTPConnectionErrors.CannotWriteToHD, "Failed to write to disk because the disk is full");
                    eFileUploadOrDownloadDone(false);
                    return;
                }
                // A receive of 0 bytes means the server closed the data connection, and the
                // zero-length Write above it writes nothing. The extra wait only happens when
                // gWorkerSocket is set and still has bytes pending.
                if (BytesRead <= 0)
                {
                    if (BytesRead < gTargetFileSize && gWorkerSocket!=null)
                    {
                        Thread.Sleep(250);
                        if (gWorkerSocket.Available != 0)
                            continue;
                    }
                    break;
                }
                // Both counters move together: the per-file count feeds progress reports, and the
                // overall total feeds DataRecived.
                gBytesRecivedorSent += BytesRead;
                gTotalBytesRecived += BytesRead;

                // The new buffer takes effect at the next Receive. The chunk just received has
                // already been written from the old array.
                if (gGetNewBufferSize)
                {
                    gByteBuffer = new byte[gNewBufferSize];
                    gGetNewBufferSize = false;
                }
            }
            //Stop Timeout timer
            gTime.Change(Timeout.Infinite, 0);
            gActiveModeListener.Stop();
            gActiveModeListener = null;

            if (gFileStream != null)
            {
                gFileStream.Flush();
                gFileStream.Close();
            }

            if (TempTcpClient != null && TempTcpClient.Client.Connected)
                TempTcpClient.Client.Close();

            // After the periodic timer is gone, one last report is sent so the caller sees the
            // final byte count.
            if (gCallbackTimer != null)
            {
                gCallbackTimer.Dispose();
                gCallbackTimer = null;
                cbDoPogressReport(new Object());
            }
            
            // The server sends 226 or 250 on the control connection once the data connection has
            // closed. Any other code, including the 0 from a failed read, ends with done(false).
            stFTPCmdReturn FTPReturn = ReadReply();
            SystemUtils.EnableDeviceSleep();
            if (FTPReturn.ReturnCode != 226 && FTPReturn.ReturnCode != 250)
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
            }
            else
            {
                gActiveModeListenThread = null;
                gIsLocked = false;
                eFileUploadOrDownloadDone(true);
            }
        }

        /// <summary>
        /// Prepares an active-mode upload and returns once the worker thread starts. It opens the
        /// local file and listens, then sends PORT. Next it asks SIZE for the remote file to decide
        /// between overwrite, resume and a fresh upload, and then sends REST and STOR. Unlike the
        /// download, a local file that cannot be opened stops the job before any listener is
        /// created.
        /// </summary>
        internal void ActiveModeUpload(string LocalFileName, string RemoteFileName, bool Resume)
        {
            gIsCurrentlyDownloading = false;
            gFileStream = GetLocalFileStream(LocalFileName);
            if (gFileStream == null || !gFileStream.CanRead)
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }
            // The whole local length is the target, even when resuming, because
            // gBytesRecivedorSent starts at the resume offset.
            gTargetFileSize = gFileStream.Length;

            stActiveModePort PortNr = GetActivePortIPString();
            if (PortNr.PortNumber == -1)
            {
                FireConsoleCallback("Failed to generate a proper active mode connection string");
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }

            gActiveModeListener = new TcpListener(PortNr.IP, PortNr.PortNumber);
            gActiveModeListener.Start();
            stFTPCmdReturn FTPReturn = SendCommand(PortNr.PortMsg, 500);

            long StartPos = 0;
            try
            {
                SetBinaryMode(true);
                // SIZE is asked in binary type, which STOR then keeps; the worker sets ASCII back
                // when the upload is done. A 550 answer gives -1, meaning no remote file exists.
                StartPos = InternalGetFileSize(RemoteFileName);
            }
            catch (Exception)
            {
                StartPos = -1;
            }

            // SIZE succeeding means the remote file exists. Without resume the user must approve
            // overwriting, and approval restarts from 0.
            if (!Resume && StartPos != -1)
            {
                bool Res = eOverWriteFiles(new string[] { RemoteFileName });
                if (Res)
                    StartPos = 0;
                else
                {
                    gFileStream.Close();
                    gActiveModeListener.Stop();
                    gActiveModeListener = null;
                    gIsLocked = false;
                    eFileUploadOrDownloadDone(false);
                    return;
                }
            }

            // -1 means no remote file exists, so the upload starts at the beginning.
            if (StartPos == -1)
                StartPos = 0;

            // Resume sends the remote size as the offset. For example, a remote size of 2048 sends
            // "REST 2048" and, on 350, reading starts at local byte 2048. Any other answer uploads
            // the whole file.
            if (StartPos > 0)
            {
                FTPReturn = SendCommand("REST " + StartPos);
                switch (FTPReturn.ReturnCode)
                {
                    case 350:
                        break;
                    default:
                        StartPos = 0;
                        break;
                }
            }

            // The stream position and the progress counter must both start at the offset the
            // server accepted.
            gFileStream.Position = StartPos;
            gBytesRecivedorSent = StartPos;
            // After STOR the server connects to the listener. Codes other than 125 or 150 close
            // the stream and print the server text.
            FTPReturn = SendCommand("STOR " + RemoteFileName);
            switch (FTPReturn.ReturnCode)
            {
                case 125:
                case 150:
                    //File ok, transfer starting
                    break;
                default:
                    gFileStream.Close();
                    FireConsoleCallback(FTPReturn.ReturnText);
                    gIsLocked = false;
                    eFileUploadOrDownloadDone(false);
                    return;
            }

            if (StartPos > 0)
            {
                FireDebugCallback("seeking to " + StartPos);
                gFileStream.Seek(StartPos, SeekOrigin.Begin);
            }
            FireConsoleCallback("Uploading file " + LocalFileName + " to " + gCurrentDirectoy);

            if (gProgressReportTime > 0)
            {
                TimerCallback tcb = new TimerCallback(cbDoPogressReport);
                AutoResetEvent ae = new AutoResetEvent(true);
                gCallbackTimer = new System.Threading.Timer(tcb, ae, gProgressReportTime, gProgressReportTime);
            }

            // The listener is left running for the worker thread, which accepts the connection.
            gActiveModeListenThread = new Thread(ActiveModeModeUploadWorker);
            gActiveModeListenThread.Name = "FTP Worker Thread Upload: " + LocalFileName;
            gActiveModeListenThread.Start();
        }

        /// <summary>
        /// Sends the local file on its own thread. It accepts the server's connection and then
        /// sends each block read from gFileStream until Read returns 0. It closes the listener, the
        /// stream and the socket, so the server sees the end of the file, and then reads the
        /// closing reply. On success it sends a final progress report, sets ASCII type again and
        /// fires done(true).
        /// </summary>
        private void ActiveModeModeUploadWorker()
        {
            SystemUtils.DisableDeviceSleep();
        
            // gBytesRecivedorSent keeps the resume offset that ActiveModeUpload set.
            gTimeLeft.ClearSampleList();
            int intBytes = 0;
            TcpClient TempTcpClient = gActiveModeListener.AcceptTcpClient();

            gLastDataRecived = DateTime.Now;
            gTime.Change(1000, 1000);
            // Read returns 0 at the end of the file, which ends the loop. The count passed to Send
            // is the number of bytes just read, which can be less than the buffer length on the
            // last block.
            while ((intBytes = gFileStream.Read(gByteBuffer, 0, gByteBuffer.Length)) > 0)
            {
                // Write the bytes to the socket, bail out if it fails

                try
                {
                    intBytes = TempTcpClient.Client.Send(gByteBuffer, intBytes, SocketFlags.None);
                }
                catch (Exception ex)
                {
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, "unexpectedly error: " + ex.Message);
                    //Return always close the data connection
                    return;
                }

                // The counters use the count Send returned.
                gBytesRecivedorSent += intBytes;
                gTotalBytesSent += intBytes;
                gLastDataRecived = DateTime.Now;
                if (gGetNewBufferSize)
                {
                    gByteBuffer = new byte[gNewBufferSize];
                    gGetNewBufferSize = false;
                }

             }
            //Stop Timeout timer
            gTime.Change(Timeout.Infinite, 0);
            // Closing the data connection is what tells the server the upload is complete, so it
            // has to happen before ReadReply waits for 226.
            gActiveModeListener.Stop();
            gActiveModeListener = null;

            // Clean up
            gFileStream.Close();

            if (TempTcpClient.Client.Connected)
                TempTcpClient.Client.Close();
            SystemUtils.EnableDeviceSleep();

            stFTPCmdReturn FTPReturn = ReadReply();
            if (FTPReturn.ReturnCode != 226 && FTPReturn.ReturnCode != 250)
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }
            if (gCallbackTimer != null)
            {
                gCallbackTimer.Dispose();
                gCallbackTimer = null;
                cbDoPogressReport(new Object());
            }

            TempTcpClient.Client=null;
            // This puts the transfer type back to ASCII, which InternalConnect also set after
            // logging in.
            SetBinaryMode(false);

            gIsLocked = false;
            eFileUploadOrDownloadDone(true);
        }

        /// <summary>
        /// Opens a passive data connection. It sends PASV and requires reply 227, then parses the
        /// six numbers inside the parentheses and connects to the computed port at the address of
        /// the control connection. It returns null after reporting an error when the reply is
        /// refused or malformed. When the connect fails it returns null and sets gFTPMode to Active
        /// for later calls.
        /// </summary>
        private Socket EnterPassiveMode()
        {
            //Get a command connection to get a data pipleine connection
            stFTPCmdReturn PortReturn = SendCommand("PASV", 500);

            if (PortReturn.ReturnCode != 227)
            {
                FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, PortReturn, "");
                return null;
            }
            
            // The numbers are the text between the first '(' and the first ')'. If either is
            // missing or they are out of order, the reply is malformed.
            int i1 = PortReturn.ReturnText.IndexOf('(');
            int i2 = PortReturn.ReturnText.IndexOf(')');
            if (i1 < 0 || i2 <= i1)
            {
                FireErrorCallback(eFTPConnectionErrors.MalformedPASVReply, PortReturn, "");
                return null;
            }
            string s = PortReturn.ReturnText.Substring(i1 + 1, i2 - i1 - 1);

            int[] parts=new int[6];

            int len = s.Length;
            int partCount = 0;
            string buf="";

            // Digits are collected into buf, and any other character except a comma, a space
            // included, rejects the reply. A comma or the last character closes a field: an empty
            // field fails int.Parse, a value above 255 is rejected, and a seventh field is
            // refused.
            for (int i = 0; i < len && partCount <= 6; i++)
            {
                char ch = s[i];
                if (char.IsDigit(ch))
                    buf += ch;
                else if (ch != ',')
                {
                    FireErrorCallback(eFTPConnectionErrors.MalformedPASVReply, PortReturn, "");
                    return null;
                }
                if (ch == ',' || i + 1 == len)
                {
                    try
                    {
                        if (partCount >= 6)
                            throw new FormatException();
                        int value = int.Parse(buf);
                        if (value < 0 || value > 255)
                            throw new FormatException();
                        parts[partCount++] = value;
                        buf = "";
                    }
                    catch
                    {
                        FireErrorCallback(eFTPConnectionErrors.MalformedPASVReply, PortReturn, "");
                        return null;
                    }
                }
            }

            // Fewer than six fields, such as "(10,0,0,5,4)", is also malformed.
            if (partCount != 6)
            {
                FireErrorCallback(eFTPConnectionErrors.MalformedPASVReply, PortReturn, "");
                return null;
            }

            string ipAddress = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
            // The port is the fifth field times 256 plus the sixth. For example, "(10,0,0,5,4,1)"
            // gives 4*256+1 = 1025.
            int port = (parts[4] << 8) + parts[5];

            //The data connection always goes to the host of the control connection
            IPAddress ServerAddress = ((IPEndPoint)gClientSocket.RemoteEndPoint).Address;
            // The first four fields are only compared and logged. The connect below uses the
            // control socket's remote address.
            if (ipAddress != ServerAddress.ToString())
                FireDebugCallback("EnterPassiveMode got address " + ipAddress + " in PASV reply, using control connection address " + ServerAddress.ToString());

            FireDebugCallback("EnterPassiveMode will remote address " + ServerAddress.ToString());
            // The socket is IPv4, like the control socket InternalConnect opens.
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ep = new IPEndPoint(ServerAddress, port);

            try
            {
                sock.Connect(ep);
            }
            catch (Exception ex)
            {
                FireDebugCallback("EnterPassiveMode failed to connect with error:"+ex.Message);
                FireConsoleCallback("Trying to reconnect via active mode");
                gFTPMode = eFTPMode.Active;
                return null;
            }

            return sock;
        }

        /// <summary>
        /// Lists a remote folder over a passive data connection. It changes directory, opens the
        /// data socket, sends LIST, reads until the text ends, closes the socket, and parses the
        /// listing. It then reads the server's final 226. A missing socket or a refused LIST
        /// increments gCmdRetryTimes and tries ActiveModeGetFolderList instead, until the count
        /// passes MaxCmdRetryTimes. Only a full success resets the count to 0.
        /// </summary>
        internal stDirItem[] PassiveModeGetFolderList(string DirectoryPath)
        {
            stFTPCmdReturn FTPReturn = new stFTPCmdReturn();
            string ReciveData;
            int BytesRecived;

            InternalChangeDir(DirectoryPath);
            gTempSocket = EnterPassiveMode();

            // LIST is only sent when the data socket opened. Otherwise FTPReturn keeps code 0,
            // which falls into the failure branch below.
            if (gTempSocket != null)
                FTPReturn = SendCommand("LIST");

            stDirItem[] ReturnVal;

            //sendCommand doesnt return any error checking on timeouts etc, so
            //We might have a nonfunctioning Socket, so keep track on that!
            if (gTempSocket == null ||
                       (FTPReturn.ReturnCode != 150 && FTPReturn.ReturnCode != 125 && FTPReturn.ReturnCode != 226)
               )
            {
                // Failures alternate between modes. For example, with MaxCmdRetryTimes 3, the
                // passive, active, passive and active attempts bring the count to 1, 2, 3 and 4,
                // and the fourth failure reports an error and returns gBadDir.
                gCmdRetryTimes++;
                if (gCmdRetryTimes > MaxCmdRetryTimes)
                {
                    FireErrorCallback(eFTPConnectionErrors.Unkown, FTPReturn, "");
                    return gBadDir;
                }
                else
                {
                    FireConsoleCallback("There was a error in trying to get directory listing via passive mode, going to try active mode " + gCmdRetryTimes + "/" + MaxCmdRetryTimes);
                    return (ActiveModeGetFolderList(DirectoryPath));
                }
            }
            else
            {
                // Passive is recorded only while the mode is still unknown, so a mode already set
                // is kept.
                if (gFTPMode == eFTPMode.Unkown)
                    gFTPMode = eFTPMode.Passive;


                ReciveData = "";
                BytesRecived = 0;

                // gTempSocket is the socket Timer_CallBack closes on timeout, which makes the
                // Receive below throw.
                gLastDataRecived = DateTime.Now;
                gTime.Change(1000, 1000);
                while (true)
                {
                    // A socket that the watchdog closed makes these throw.
                    try
                    {
                        BytesRecived = gTempSocket.Receive(gByteBuffer, gByteBuffer.Length, SocketFlags.None);
                        ReciveData += ASCII.GetString(gByteBuffer, 0, BytesRecived);

                        gLastDataRecived = DateTime.Now;

                        // As in the active listing, the text is complete when it ends in a newline
                        // with nothing pending, or when the server closes the connection.
                        if ((ReciveData.EndsWith("\n") && gTempSocket.Available == 0) || BytesRecived == 0)
                            break;
                    }
                    catch (Exception ex)
                    {
                        FireErrorCallback(eFTPConnectionErrors.ErrorRecivingData, ex.Message);
                        return gBadDir;
                    }
                }
                // A due time of 0 runs the watchdog once right away. Because gLastDataRecived was
                // just updated, that run finds no timeout, and the timer then stays idle.
                gTime.Change(0, 0);
                gTempSocket.Close();
                gTempSocket = null;
                gTotalBytesRecived += ReciveData.Length;

                try
                {
                    switch (gRemoteSystemType)
                    {
                            case eRemoteSystemType.Windows:
                                ReturnVal = DirectoryStringParser.ParseWindows(ReciveData);
                                break;
                            case eRemoteSystemType.UNIX_TypeL8:
                                ReturnVal = DirectoryStringParser.ParseUnixL8(ReciveData);
                                break;
                            default:
                                ReturnVal = DirectoryStringParser.ParseWindows(ReciveData);
                                break;
                    }
                }
                catch
                {
                    // A parse failure returns gBadDir either way. Below the limit it only prints a
                    // message, and at the limit it fires the error callback.
                    gCmdRetryTimes++;
                    if (gCmdRetryTimes > MaxCmdRetryTimes)
                    {
                        FireErrorCallback(eFTPConnectionErrors.Unkown, FTPReturn, "Failed to get a proper connection to the server giving up");
                        return gBadDir;
                    }
                    else
                    {
                        FireConsoleCallback("There was a error in the directly list returned, trying again " + gCmdRetryTimes + "/" + MaxCmdRetryTimes);
                        return gBadDir;
                    }
                }

                // The server's 226 is read only after the data socket is closed, so it does not
                // remain queued for the next command.
                FTPReturn = ReadReply();
                if (FTPReturn.ReturnCode != 226)
                {
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, FTPReturn, "");
                    return gBadDir;
                }
                gCmdRetryTimes=0;
                return ReturnVal;
            }
        }

        /// <summary>
        /// Prepares a passive-mode upload. The PASV data connection is opened before SIZE, REST and
        /// STOR. Every early exit goes through EndCurrentTransfer, which closes whatever was
        /// opened. The upload itself runs on PassiveModeUploadWorker.
        /// </summary>
        internal void PassiveModeUpload(string LocalFileName, string RemoteFileName, bool Resume)
        {
            gIsCurrentlyDownloading = false;

            gFileStream = GetLocalFileStream(LocalFileName);

            if (gFileStream == null || !gFileStream.CanRead)
            {
                EndCurrentTransfer(null);
                return;
            }
            gTargetFileSize = gFileStream.Length;
            // The data socket is opened first, so a refused PASV ends the job before any remote
            // file checks are made.
            gWorkerSocket = EnterPassiveMode();
            if (gWorkerSocket == null)
            {
                EndCurrentTransfer(null);
                return;
            }

            long StartPos = 0;
            try
            {
                SetBinaryMode(true);
                StartPos = InternalGetFileSize(RemoteFileName);
            }
            catch (Exception)
            {
                StartPos = -1;
            }

            // Without resume an existing remote file needs the user's consent, and a refusal ends
            // the transfer with a message.
            if (!Resume && StartPos != -1)
            {
                bool Res = eOverWriteFiles(new string[] { RemoteFileName });
                if (Res) 
                    StartPos = 0;
                else
                {
                    EndCurrentTransfer("No transfer because of user choice");
                    return;
                }
            }

            if (StartPos == -1)
                StartPos = 0;

            // For example, a remote size of 5000 with resume sends "REST 5000". On a 350 answer
            // the local reading starts at byte 5000, and any other code sends the whole file.
            if (StartPos > 0)
            {
                stFTPCmdReturn FTPReturn = SendCommand("REST " + StartPos);
                switch (FTPReturn.ReturnCode)
                {
                    case 350:
                        break;
                    default:
                        StartPos = 0;
                        break;
                }
            }
            if (gFileStream == null)
            {
                EndCurrentTransfer("Failed to get access to local file "+LocalFileName);
                return;
            }
            // Position and the progress counter are both set to the offset the server accepted.
            gFileStream.Position = StartPos;
            gBytesRecivedorSent = StartPos;
            stFTPCmdReturn ReturnCode = SendCommand("STOR " + RemoteFileName);
            switch (ReturnCode.ReturnCode)
            {
                // 550 gets its own message. Any code other than 125 or 150 ends the transfer with
                // the server's text.
                case 550:
                    EndCurrentTransfer("You dont have access to upload "+RemoteFileName);
                    return;
                case 125:
                case 150:
                    //File ok, transfer starting
                    break;
                default:
                    EndCurrentTransfer(ReturnCode.ReturnText);
                    return;
            }

            if (StartPos > 0)
            {
                FireDebugCallback("seeking to " + StartPos);
                gFileStream.Seek(StartPos, SeekOrigin.Begin);
            }
            FireConsoleCallback("Uploading file " + LocalFileName + " to " + gCurrentDirectoy);

            if (gProgressReportTime > 0)
            {
                TimerCallback tcb = new TimerCallback(cbDoPogressReport);
                AutoResetEvent ae = new AutoResetEvent(true);
                gCallbackTimer = new System.Threading.Timer(tcb, ae, gProgressReportTime, gProgressReportTime);
            }
            // The caller's thread returns here, and the outcome arrives later through the done
            // callback.
            gWorkerThread = new Thread(PassiveModeUploadWorker);
            gWorkerThread.Name = "FTP Worker Thread Upload: " + LocalFileName;
            gWorkerThread.Start();
        }

        /// <summary>
        /// Streams the local file to the passive data socket. It reads blocks from gFileStream and
        /// sends them until Read returns 0. It then closes the stream and the socket and reads the
        /// server's closing reply. The outer try turns a failure reading the local file into a
        /// CannotFindFile error, while a send failure is reported as a terminated connection. On
        /// success it sends a final progress report, sets ASCII type and fires done(true).
        /// </summary>
        private void PassiveModeUploadWorker()
        {
            SystemUtils.DisableDeviceSleep();
        
            gTimeLeft.ClearSampleList();
            int intBytes = 0;

            try
            {
                while ((intBytes = gFileStream.Read(gByteBuffer, 0, gByteBuffer.Length)) > 0)
                {
                    // Write the bytes to the socket, bail out if it fails
                    try
                    {
                        intBytes = gWorkerSocket.Send(gByteBuffer, intBytes, SocketFlags.None);
                        gBytesRecivedorSent += intBytes;
                        gTotalBytesSent += intBytes;
                    }
                    catch (Exception ex)
                    {
                        FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, "unexpectedly error: " + ex.Message);
                        //Return always close the data connection
                        return;
                    }
                    // The buffer swap happens after the block is sent, so the block in flight
                    // keeps its original array.
                    if (gGetNewBufferSize)
                    {
                        gByteBuffer = new byte[gNewBufferSize];
                        gGetNewBufferSize = false;
                    }
                }
                // The stream is closed inside the try, so a failure while closing is reported as a
                // local file error.
                gFileStream.Close();
            }
            catch (Exception ex)
            {
                FireErrorCallback(eFTPConnectionErrors.CannotFindFile, "unexpectedly error reading local file: " + ex.Message);
                //Return always close the data connection
                return;
            }

            // Clean up
            if (gWorkerSocket.Connected)
                gWorkerSocket.Close();
            SystemUtils.EnableDeviceSleep();

            // Closing the socket above marks the end of the upload, and only then does the server
            // send 226 or 250.
            stFTPCmdReturn FTPReturn = ReadReply();
            if (FTPReturn.ReturnCode != 226 && FTPReturn.ReturnCode != 250)
            {
                gFileStream.Close();
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }
            if (gCallbackTimer != null)
            {
                gCallbackTimer.Dispose();
                gCallbackTimer = null;
                cbDoPogressReport(new Object());
            }
            gWorkerThread = null;

            SetBinaryMode(false);
            gIsLocked = false;
            eFileUploadOrDownloadDone(true);
        }

        /// <summary>
        /// Prepares a passive-mode download. The arguments are saved first so the worker can
        /// restart the same job in active mode if the server drops the data connection. The steps
        /// are the same as the active download: binary type, overwrite check, open the local
        /// stream, PASV, SIZE, optional REST, and then RETR. The bytes are received on
        /// PassiveModeDownloadWorker.
        /// </summary>
        internal void PassiveModeDownload(string RemFileName, string LocFileName, bool Resume)
        {
            gRemoteFileName = RemFileName;
            gLocalFileName = LocFileName;
            gResumePreviusDwnOrUpload = Resume;

            gIsCurrentlyDownloading = true;
            SetBinaryMode(true);
            FireConsoleCallback("Downloading file " + RemFileName + " from " + gRemoteHost + "/" + gCurrentDirectoy);

            //Make LocalFileName to RemoteFileName if no LocFileName was set
            if (String.IsNullOrEmpty(LocFileName))
                LocFileName = RemFileName;

            // Resume continues from the length of the local file opened below.
            long StartPos = 0;
            
            //Check if the local file alderdy exist if a desire to resume transfer
            if (!Resume && File.Exists(LocFileName))
            {
                bool Res = eOverWriteFiles(new string[] { LocFileName });
                if (!Res) 
                {
                    gIsLocked = false;
                    eFileUploadOrDownloadDone(false);
                    return;
                }
                try
                {
                    File.Delete(LocFileName);
                }
                catch (Exception ex)
                {
                    FireErrorCallback(eFTPConnectionErrors.Unkown, "Failed to delete local file, message given: " + ex.Message);
                    eFileUploadOrDownloadDone(false);
                    return;
                }
                
            }

            // The stream opens at position 0 without truncating, which is why the resume branch
            // seeks to its Length.
            gFileStream = GetLocalFileStream(LocFileName);

            if (gFileStream == null)
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
                return;
            }

            gWorkerSocket = EnterPassiveMode();
            if (gWorkerSocket == null)
            {
                EndCurrentTransfer(null);
                return;
            }

            // SIZE is sent while the PASV connection waits open. The result, or -1 on 550, is the
            // target for progress reports and for the end check in the worker.
            gTargetFileSize = InternalGetFileSize(RemFileName);
            // For example, an 8000-byte partial file sends "REST 8000". On 350 the stream seeks to
            // 8000 and the progress counter starts there. Any other answer downloads the whole
            // file over the existing bytes from position 0.
            if (Resume)
            {
                StartPos = gFileStream.Length;
                if (StartPos > 0)
                {
                    stFTPCmdReturn FTPreturn = SendCommand("REST " + StartPos);
                    switch (FTPreturn.ReturnCode)
                    {
                        case 350:
                            break;
                        default:
                            StartPos = 0;
                            break;
                    }
                }
                if (StartPos > 0)
                {
                    FireDebugCallback("seeking to " + StartPos);
                    long r = gFileStream.Seek(StartPos, SeekOrigin.Begin);
                    FireConsoleCallback("new pos=" + r);
                }
            }
            gBytesRecivedorSent = StartPos;
            // On any code but 125 or 150 the stream and the data socket are closed and the error
            // callback fires before done(false).
            stFTPCmdReturn FTPReturn2 = SendCommand("RETR " + RemFileName);
            switch (FTPReturn2.ReturnCode)
            {
                case 125:
                case 150:
                    //File ok, transfer starting
                    break;
                default:
                    gIsLocked = false;
                    if(gFileStream!=null) gFileStream.Close();
                    if(gWorkerSocket!=null) gWorkerSocket.Close();
                    FireErrorCallback(eFTPConnectionErrors.NotConnected, FTPReturn2, "");
                    eFileUploadOrDownloadDone(false);
                    return;
            }
            if (gProgressReportTime > 0)
            {
                TimerCallback tcb = new TimerCallback(cbDoPogressReport);
                AutoResetEvent ae = new AutoResetEvent(true);
                gCallbackTimer = new System.Threading.Timer(tcb, ae, gProgressReportTime, gProgressReportTime);
            }
            gWorkerThread = new Thread(PassiveModeDownloadWorker);
            gWorkerThread.Name = "FTP Worker Thread Download: " + LocFileName;
            gWorkerThread.Start();
        }

        /// <summary>
        /// Receives a passive download on its own thread. It writes each chunk to gFileStream until
        /// the server closes the data connection, then closes the stream and the socket, sends a
        /// final progress report, and reads the closing reply. A SocketException with error code
        /// 10054 on Receive aborts the transfer and restarts it in active mode with the saved
        /// arguments. Any other receive error or a disk write error reports and returns.
        /// </summary>
        private void PassiveModeDownloadWorker()
        {
            SystemUtils.DisableDeviceSleep();
        
            int BytesRead = 0;
            // Counts only the bytes of this run, without the resume offset, and is compared with
            // the remote size when a receive returns 0.
            int ReadTotalBytes = 0;
            gTimeLeft.ClearSampleList();

            while (true)
            {
                try
                {
                    BytesRead = gWorkerSocket.Receive(gByteBuffer, gByteBuffer.Length, SocketFlags.None);
                }
                catch(Exception ex)
                {
                    if (ex is System.Net.Sockets.SocketException)
                    {
                        System.Net.Sockets.SocketException SockEx = (System.Net.Sockets.SocketException)ex;
                        // ABOR stops the transfer on the server. The stream and socket are then
                        // closed and cleared so the active download can open its own.
                        if (SockEx.ErrorCode == 10054)
                        {
                            //Some servers refuse a RETR with a REST larger than zero in passive mode,
                            //so abort and use active mode from that point on
                            SendCommand("ABOR");
                            if (gFileStream != null && gFileStream.CanWrite)
                                gFileStream.Close();

                            if (gWorkerSocket != null && gWorkerSocket.Connected)
                                gWorkerSocket.Close();

                            gWorkerSocket = null;
                            gFileStream = null;
                            //Some FTP servers require this otherwise they "wont do" Active mode
                            SetBinaryMode(false);

                            gFTPMode = eFTPMode.Active;
                            // The active download runs on this worker thread. It prepares the job
                            // again, including the resume check against the partly written file,
                            // and starts its own worker thread.
                            ActiveModeDownload(gRemoteFileName, gLocalFileName, gResumePreviusDwnOrUpload);
                            return;
                        }
                    
                    }
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, "unexpectedly error: " + ex.Message);
                    return;
                }

                //Set write to disk flags etc.
                try
                {
                    gFileStream.Write(gByteBuffer, 0, BytesRead);
                }
                catch
                {
                    long FreeSpace = SystemUtils.GetDiskFreeBytes(gCurrentDirectoy);
                    if (FreeSpace == -1)
                        FireErrorCallback(eFTPConnectionErrors.CannotWriteToHD, "Failed to write to disk due to a unknown error");
                    else
                        FireErrorCallback(eFTPConnectionErrors.CannotWriteToHD, "Failed to write to disk because the disk is full");
                    eFileUploadOrDownloadDone(false);
                    return;
                }

                // The counters are updated before the end check. A 0-byte receive adds nothing.
                gTotalBytesRecived += BytesRead;
                gBytesRecivedorSent += BytesRead;
                ReadTotalBytes += BytesRead;

                // When a receive returns 0 before the expected size has arrived in this run, the
                // loop waits 250 ms once and continues if bytes are pending. For example, with a
                // target of 10000, a resume offset of 4000 and 6000 bytes received, 6000 < 10000
                // triggers the wait.
                if (BytesRead <= 0)
                {
                    if (ReadTotalBytes < gTargetFileSize)
                    {
                        Thread.Sleep(250);
                        if (gWorkerSocket.Available != 0)
                            continue;
                    }
                    break;
                }

                if (gGetNewBufferSize)
                {
                    gByteBuffer = new byte[gNewBufferSize];
                    gGetNewBufferSize = false;
                }
            }

            if (gFileStream != null)
            {
                gFileStream.Flush();
                gFileStream.Close();
            }

            if (gWorkerSocket.Connected)
                gWorkerSocket.Close();

            if (gCallbackTimer != null)
            {
                gCallbackTimer.Dispose();
                gCallbackTimer = null;
                cbDoPogressReport(new Object());
            }
            gWorkerThread = null;
            // The reply for RETR completion is read after the data socket is closed. 226 or 250
            // counts as success.
            stFTPCmdReturn FTPReturn = ReadReply();
            SystemUtils.EnableDeviceSleep();
            if (FTPReturn.ReturnCode != 226 && FTPReturn.ReturnCode != 250)
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(false);
            }
            else
            {
                gIsLocked = false;
                eFileUploadOrDownloadDone(true);
            }
        }

        /// <summary>
        /// PassiveModeDownload also ends through here when it cannot open the data connection.
        /// </summary>
        private void EndCurrentTransfer(string LogMsg)
        {
            // Every early exit from a passive upload goes through this method, so the stream and
            // the data socket are closed, the lock is released and the done callback fires with
            // false.
            if (!String.IsNullOrEmpty(LogMsg))
                 FireConsoleCallback(LogMsg);
            if (gFileStream != null) gFileStream.Close();
            gFileStream = null;
            if (gWorkerSocket != null) gWorkerSocket.Close();
            gWorkerSocket = null;
            gIsLocked = false;
            eFileUploadOrDownloadDone(false);
        }

        /// <summary>
        /// Returns the remote size from SIZE. For example, "213 1048576" gives ReturnText "1048576"
        /// and the result 1048576. A 550 answer returns -1, which callers read as "no such remote
        /// file". Text that does not parse, or any other code, reports an error and returns 0. With
        /// an error handler set, that error also runs CleanUp, which closes the connection.
        /// </summary>
        internal long InternalGetFileSize(string FileName)
        {
            stFTPCmdReturn ReturnCode = SendCommand("SIZE " + FileName);
            long ReturnSize = 0;
            switch (ReturnCode.ReturnCode)
            {
                case 200:
                case 213:
                    try
                    {
                        ReturnSize = Int64.Parse(ReturnCode.ReturnText);
                    }
                    catch (Exception ex)
                    {
                        SendErrorReport(ex, "FTPReturn "+ReturnCode.ReturnText);
                        FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return: "+ReturnCode.ReturnCode);
                    }
                    break;
                case 550:
                    return (-1);
                default:
                    SendErrorReport(new Exception("unknown return code in InternalGetFileSize"),
                                    "Handled exception: FTPReturn.ReturnCode "+ReturnCode.ReturnCode);
                    FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return code that was not known (Getting File size)");
                    break;
            }
            return (ReturnSize);
        }

        /// <summary>
        /// Runs on a thread-pool thread every second while a blocking loop has the timer armed.
        /// After more than 15 seconds with no update to gLastDataRecived, it closes the control
        /// socket and the passive listing socket, so a blocked Receive on them throws. The timeout
        /// error is only reported when gConnected was true before the sockets were closed.
        /// </summary>
        private void Timer_CallBack(Object source)
        {    
            TimeSpan T = DateTime.Now - gLastDataRecived;
            if (T.TotalSeconds > 15)
            {
                bool CheckConnected=gConnected;

                    if (gClientSocket != null) gClientSocket.Close();
                    if (gTempSocket!=null && gTempSocket.Connected) 
                    {
                        gTempSocket.Shutdown(SocketShutdown.Both);
                        gTempSocket.Close();
                    }

                if (CheckConnected)
                    FireErrorCallback(eFTPConnectionErrors.ResponseTimeout, "Connection timed out");
            }
        }

        //Connect/Disconnect etc.
        internal void InternalConnect(string UserName, string Password, string RemoteAddress, int RemotePort)
        {
            // An unknown mode lets the other overload guess the mode from the socket endpoints.
            InternalConnect(UserName, Password, RemoteAddress, RemotePort, eFTPMode.Unkown);
        }

        /// <summary>
        /// Opens the control connection and logs in. It resolves the host and connects, then picks
        /// the transfer mode and reads the 220 greeting. It sends USER and PASS, then SYST to
        /// choose the listing parser and PWD to set gCurrentDirectoy, and finally sets ASCII type.
        /// Host, port, user and password are stored first. Failures report through
        /// FireErrorCallback and return early, and gCriticalErrorClosing is reset at the start so
        /// the first error of this attempt is reported.
        /// </summary>
        internal void InternalConnect(string UserName, string Password, string RemoteAddress, int RemotePort,
                                      eFTPMode FTPMode)
        {
            gCriticalErrorClosing = false;
            //Write back Address and password used to connect to the server
            //so functions can then reconnect to the FTP server in case they
            //fail.(eg timeout)
            gRemoteHost = RemoteAddress;
            gRemotePort = RemotePort;
            gRemotePass = Password;
            gRemoteUser = UserName;

            //Set up and connect the command venue of the FTP server
            try
            {
                // The first IPv4 address from DNS is tried, since the socket is always IPv4.
                gClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPHostEntry hostEntry = Dns.GetHostEntry(gRemoteHost);
                // Array.Find returns null when DNS gives no IPv4 address. The IPEndPoint
                // constructor then throws, and the catch reports NoResponse.
                IPEndPoint ep = new IPEndPoint(Array.Find(hostEntry.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), gRemotePort);

                FireConsoleCallback("Trying to connect to " + gRemoteHost + ":" + gRemotePort);
                gClientSocket.Connect(ep);
            }
            catch 
            {
                FireErrorCallback(eFTPConnectionErrors.NoResponse, "No response from remote host");
                return;
            }

            //Detect the transfer mode if not set
            if (FTPMode == eFTPMode.Unkown)
                gFTPMode = UtilFunctions.GuessFTPTransferMode(gClientSocket.LocalEndPoint.ToString(), gClientSocket.RemoteEndPoint.ToString());
            else
                gFTPMode = FTPMode;
            // The remote address type is what GetActivePortIPString later tries to match among the
            // local addresses.
            gRemoteAddressType = UtilFunctions.GetIPAddressType(gClientSocket.RemoteEndPoint.ToString());

            //Mark as connected now, otherwise ReadReply()/SendCommand() will report "not connected"
            gConnected = true;
            // gConnected has to be true before the first ReadReply. SendCommand only reads a reply
            // while it is set, so without it every login command would return code 0.
            gIsLocked = true;
            gCmdRetryTimes=0;
            
            //Get login prompt
            stFTPCmdReturn ReturnCode = ReadReply();
            // 220 is the greeting a server sends when it is ready for USER. Anything else ends the
            // login.
            if (ReturnCode.ReturnCode != 220)
            {
                FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, ReturnCode, "");
                return;
            }
            FireConsoleCallback("Connected to " + gRemoteHost + ":" + gRemotePort);

            //Logging on
            FireConsoleCallback("USER " + gRemoteUser);
            ReturnCode = SendCommand("USER " + gRemoteUser);
            // 331 asks for a password and 230 needs none. With an error handler set, a 530 or
            // unknown answer runs CleanUp through the error callback. The PASS below then finds no
            // socket, and its NotConnected error is dropped because gCriticalErrorClosing is
            // already set.
            switch (ReturnCode.ReturnCode)
            {
                case 331:
                    //User name OK, send password now
                    break;
                case 530:
                    FireErrorCallback(eFTPConnectionErrors.WrongUserNameOrPassword, ReturnCode, "");
                    break;
                case 230:
                    //User logged in without password
                    break;
                default:
                    //Unknown answer, assume unknown username and password
                    FireErrorCallback(eFTPConnectionErrors.WrongUserNameOrPassword, ReturnCode, "Unknown username/pw is assumed");
                    break;
            }
            
            //Some FTP servers send 230 on the user name alone, then no password is sent
            if (ReturnCode.ReturnCode != 230)  
            {
                FireConsoleCallback("PASS XXXXXXXX");
                ReturnCode = SendCommand("PASS " + gRemotePass);
                // 230 and 202 both count as logged in. A 530 is reported as a wrong user name or
                // password, and other codes as unknown.
                if (ReturnCode.ReturnCode != 230 && ReturnCode.ReturnCode != 202)
                {
                    if (ReturnCode.ReturnCode == 530)
                        FireErrorCallback(eFTPConnectionErrors.WrongUserNameOrPassword, ReturnCode, "");
                    else
                        FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "");
                    return;
                }
            }

            FireConsoleCallback("Connected to " + gRemoteHost);

            //Detect remote system type
            ReturnCode = SendCommand("SYST");
            // The reply text is matched at its start. Any other system leaves gRemoteSystemType as
            // it was, which the listing code treats like Windows.
            if (ReturnCode.ReturnText.StartsWith("Windows_NT"))
            {
                gRemoteSystemType = eRemoteSystemType.Windows;
                FireDebugCallback("Remote server is a Windows NT server");
            }
            else if (ReturnCode.ReturnText.StartsWith("UNIX Type: L8"))
            {
                gRemoteSystemType = eRemoteSystemType.UNIX_TypeL8;
                FireDebugCallback("Remote server is a UNIX Type L8");
            }
            //else -> Unkown defaults to Windows NT at the moment

            //Get current server dir
            ReturnCode = SendCommand("PWD");
            if (ReturnCode.ReturnCode == 257)
            {
                // The current directory is the text between the first two double quotes, kept
                // with backslashes like every remote path. For example, `257 "/pub" is current`
                // gives "\pub".
                int QuoteIndex1 = ReturnCode.ReturnText.IndexOf('"') + 1;
                // The second search starts after the first quote, so the path is taken as is. An
                // empty path "" gives an empty gCurrentDirectoy.
                int QuoteIndex2 = ReturnCode.ReturnText.IndexOf('"', QuoteIndex1);
                gCurrentDirectoy = ReturnCode.ReturnText.Substring(QuoteIndex1, QuoteIndex2 - QuoteIndex1).Replace('/', '\\');
            }
            else
            {
                // Because gCurrentDirectoy is set to "." first, InternalChangeDir(".") returns at
                // its equality check without sending CWD.
                gCurrentDirectoy = ".";
                InternalChangeDir(".");
            }

            // Listings run in ASCII type. Transfers switch to binary themselves, and uploads
            // switch back to ASCII when done.
            SetBinaryMode(false);
            gConnected = true;
            gIsLocked = false;
        }

        /// <summary>
        /// Walks a remote folder tree breadth-first. Folders works as both the result list and the
        /// queue: index i moves forward while newly found folders are appended behind it, so each
        /// folder is listed once, in the mode gFTPMode names. Entry 0 of each listing is skipped,
        /// and every other name gets its folder path as a prefix. The returned Folders include the
        /// starting folder. The starting directory is restored at the end, since each listing
        /// changes directory.
        /// </summary>
        internal stDirFilesAndFolders InternalGetAllFilesAndSubDirsList(string OrgFolderName)
        {
            SystemUtils.DisableDeviceSleep();
        
            int i;
            string SaveCurrentDir=gCurrentDirectoy;
            string FolderName = OrgFolderName;
            // A relative folder is taken from the current one, because every listing below
            // changes directory.
            if (!FolderName.StartsWith("\\"))
                FolderName = SaveCurrentDir.TrimEnd('\\') + "\\" + FolderName;
            // For example, with gCurrentDirectoy "\home" and the argument "pub", FolderName
            // becomes "\home\pub\". A child "docs" is then stored as "\home\pub\docs".
            if (!FolderName.EndsWith("\\"))
                FolderName += "\\";
            i = 0;

            List<stDirItem> Folders = new List<stDirItem>();
            List<stDirItem> Files = new List<stDirItem>();
            
            stDirItem[] RemoteFolders = new stDirItem[1];
            RemoteFolders[0].Name = FolderName;
            Folders.Add(RemoteFolders[0]);

            while (i < Folders.Count)
            {                
               FolderName = Folders[i].Name;
               if (!FolderName.EndsWith("\\"))
                   FolderName += "\\";
               // Unknown mode lists in passive mode, where success or failure sets the mode for
               // the following folders.
               switch (gFTPMode)
               {
                   case eFTPMode.Active:
                       RemoteFolders = ActiveModeGetFolderList(Folders[i].Name);
                       break;
                   case eFTPMode.Unkown:
                   case eFTPMode.Passive:
                       RemoteFolders = PassiveModeGetFolderList(Folders[i].Name);
                       break;
               }
               
               // j starts at 1, so a failed listing, which is gBadDir with its single ".." entry,
               // adds nothing to either list.
               for (int j = 1; j < RemoteFolders.Length; j++)
               {
                    if (RemoteFolders[j].IsFolder)
                    {
                        RemoteFolders[j].Name = FolderName + RemoteFolders[j].Name;
                        Folders.Add(RemoteFolders[j]);
                    }
                    else
                    {
                        RemoteFolders[j].Name = FolderName + RemoteFolders[j].Name;
                        Files.Add(RemoteFolders[j]);
                    }
                }
               i++;
            }
            stDirFilesAndFolders ReturnValue = new stDirFilesAndFolders();
            ReturnValue.Files = Files.ToArray();
            ReturnValue.Folders = Folders.ToArray();

            InternalChangeDir(SaveCurrentDir);
            SystemUtils.EnableDeviceSleep();
        
            return ReturnValue;
        }

        /// <summary>
        /// 550 only prints an access message. Unrecognised codes also send an error report and fire
        /// the error callback, which with a handler set closes the connection.
        /// </summary>
        internal void InternalDeleteFile(string FileName)
        {
            stFTPCmdReturn ReturnCode = SendCommand("DELE " + FileName);
            switch (ReturnCode.ReturnCode)
            {
                case 200:
                case 226:
                case 250:
                    break;
                case 550:
                    FireConsoleCallback("Access denied for deleting " + FileName);
                    break;
                default:
                    SendErrorReport(new Exception("unknown return code in InternalDeleteFile"),
                                    "Handled exception: FTPReturn.ReturnCode " + ReturnCode.ReturnCode);
                    FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return code that was not known(Delete file)");
                    break;
            }
        }

        /// <summary>
        /// Renaming takes two commands: RNFR must answer 350 before RNTO is sent. Otherwise an
        /// IOException carrying the server text is thrown to the caller, the only error path here
        /// that throws. After RNTO, 250 is success and 550 prints an access message.
        /// </summary>
        internal void InternalRenameFile(string oldFileName, string newFileName)
        {
            stFTPCmdReturn ReturnCode = SendCommand("RNFR " + oldFileName);
            if (ReturnCode.ReturnCode != 350)
            {
                throw new IOException(ReturnCode.ReturnText);
            }

            ReturnCode = SendCommand("RNTO " + newFileName);
            switch (ReturnCode.ReturnCode)
            {
                case 250:
                    break;
                case 550:
                    FireConsoleCallback("Access denied for renaming " + oldFileName + " to " + newFileName);
                    break;
                default:
                    SendErrorReport(new Exception("unknown return code in InternalRenameFile"),
                                    "Handled exception: FTPReturn.ReturnCode " + ReturnCode.ReturnCode);
                    FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return code that was not known(Rename file)");
                    break;
            }
        }

        /// <summary>
        /// MKD success codes print the server text, which for 257 usually names the new folder. 550
        /// prints an access message, and other codes report an error.
        /// </summary>
        internal void InternalMakeDir(string dirName)
        {
            stFTPCmdReturn ReturnCode = SendCommand("MKD " + dirName);
            switch (ReturnCode.ReturnCode)
            {
                case 226:
                case 250:
                case 257:
                    FireConsoleCallback(ReturnCode.ReturnText);
                    break;
                case 550:
                    FireConsoleCallback("Access denied for making directory " + dirName);
                    break;
                default:
                    SendErrorReport(new Exception("unknown return code in InternalMakeDir"),
                                    "Handled exception: FTPReturn.ReturnCode " + ReturnCode.ReturnCode);
                    FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return code that was not known(Make dir)");
                    break;
            }
        }

        /// <summary>
        /// Only 250 counts as success for RMD. Codes other than 250 or 550 send an error report and
        /// fire the error callback.
        /// </summary>
        internal void InternalRemoveDir(string dirName)
        {
            stFTPCmdReturn ReturnCode = SendCommand("RMD " + dirName);
            switch (ReturnCode.ReturnCode)
            {
                case 250:
                    FireConsoleCallback(ReturnCode.ReturnText);
                    break;
                case 550:
                    FireConsoleCallback("Access denied for removing directory " + dirName);
                    break;
                default:
                    SendErrorReport(new Exception("unknown return code in InternalRemoveDir"),
                                    "Handled exception: FTPReturn.ReturnCode " + ReturnCode.ReturnCode);
                    FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return code that was not known(Remove dir)");
                    break;
            }

        }

        /// <summary>
        /// Keeps gCurrentDirectoy as a backslash path that mirrors the server's current folder,
        /// then sends CWD with NewDIR as given. The server resolves relative names itself, and
        /// SendCommand turns backslashes into '/'. The local path is updated before CWD is
        /// answered, so a 550 refusal only prints the server text while the local path keeps the
        /// new value. A request equal to the current path sends nothing.
        /// </summary>
        internal void InternalChangeDir(string NewDIR)
        {
            if (NewDIR == gCurrentDirectoy)
                return;

            string OldCurrentValue = gCurrentDirectoy;

            // A one-character path such as "\" or "." is cleared, so joining does not double the
            // separator. For example, "\" with "pub" becomes "" + "\" + "pub" = "\pub".
            if (gCurrentDirectoy.Length == 1)
                gCurrentDirectoy = "";

            if (NewDIR == "..")
            {
                //Remove one level
                if (gCurrentDirectoy.Length == 0) gCurrentDirectoy = "\\";
                else
                {
                    // RemPos is just past the last backslash, so the trailing backslash survives
                    // this step and the check below removes it. For example, "\pub\docs" becomes
                    // "\pub\" and then "\pub". From "\pub", RemPos is 1 and the result is "\",
                    // which is kept because its length is 1.
                    int RemPos = gCurrentDirectoy.LastIndexOf("\\") + 1;
                    gCurrentDirectoy = gCurrentDirectoy.Remove(RemPos, gCurrentDirectoy.Length - RemPos);
                }
            }
            else
            {
                // A leading backslash replaces the whole path. Any other name is appended to the
                // current path.
                if (NewDIR.StartsWith("\\")) 
                    gCurrentDirectoy = NewDIR;
                else
                    gCurrentDirectoy = gCurrentDirectoy + "\\" + NewDIR;
            }
            if (gCurrentDirectoy.EndsWith("\\") && gCurrentDirectoy.Length != 1)
                gCurrentDirectoy = gCurrentDirectoy.Remove(gCurrentDirectoy.Length - 1, 1);

            // Paths are expected in backslash form. A leading '/' is reported and then converted
            // so the stored path stays consistent.
            if(gCurrentDirectoy.StartsWith("/"))
            {
                Exception Ex = new Exception("Current directory started with: /");
                SendErrorReport(Ex, "Handled exception: gCurrentDirectoy:'" + gCurrentDirectoy +
                                                              "'\r\nNewDir:'" + NewDIR +
                                                              "'\r\nOldCurrentDir:'" + OldCurrentValue + "'\r\n");
                gCurrentDirectoy = gCurrentDirectoy.Replace("/", "\\");
            }

            stFTPCmdReturn ReturnCode = SendCommand("CWD " + NewDIR);
            switch (ReturnCode.ReturnCode)
            {
                case 150:
                case 200:
                case 226:
                case 250: //Requsted file action okay completed
                    break;
                case 550:
                    FireConsoleCallback(ReturnCode.ReturnText);
                    break;
                default:
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, ReturnCode, "");
                    break;
            }
            FireConsoleCallback("Current directory is:" + gCurrentDirectoy);
        }

        /// <summary>
        /// gConnected is cleared before QUIT, so SendCommand sends QUIT but returns without waiting
        /// for the server's reply. CleanUp then closes the socket.
        /// </summary>
        internal void InternalDisconnect()
        {
            if(gConnected)
                FireConsoleCallback("Disconnecting");
            gConnected = false;
            
            //First send quit on the server connection
            if ((gClientSocket != null) && gClientSocket.Connected)
            {
                //Its the "nice way" the FTP server should close the connection :)
                SendCommand("QUIT");
            }
            
            CleanUp();
        }

        /// <summary>
        /// Releases everything a connection or transfer may hold: the control socket, the progress
        /// timer, the data sockets, the listener, the worker threads (by Abort) and the stream. It
        /// stops the watchdog and resets the flags. FireErrorCallback, ReadReply's parse failure,
        /// InternalDisconnect and the constructor all call it. Each field is checked for null
        /// first, so running it again finds nothing left to close.
        /// </summary>
        internal void CleanUp()
        {
            if (gClientSocket != null)
            {
                gClientSocket.Close();
                gClientSocket = null;
            }

            if (gCallbackTimer != null)
            {
                gCallbackTimer.Dispose();
                gCallbackTimer = null;
            }

            if (gWorkerSocket != null)
            {
                if(gWorkerSocket.Connected)
                    gWorkerSocket.Close();
                gWorkerSocket = null;
            }

            if (gActiveModeListener != null)
            {
                gActiveModeListener.Stop();
                gActiveModeListener = null;
            }
            
            if (gActiveModeListenThread != null)
            {
                gActiveModeListenThread.Abort();
                gActiveModeListenThread = null;
            }

            if (gTempSocket != null)
            {
                gTempSocket.Close();
                gTempSocket = null;
            }

            if (gTime != null)
            {
                gTime.Change(Timeout.Infinite, 0);
            }

            
            if (gWorkerThread != null) gWorkerThread.Abort();
            if (gFileStream != null) gFileStream.Close();
            

            SystemUtils.EnableDeviceSleep();

            gWorkerThread = null;
            gWorkerSocket = null;
            gCallbackTimer = null;
            gFileStream = null;
            
            gConnected = false;
            gIsLocked = false;
            // Clearing the left-over keeps text from an old connection from being read as the
            // first reply of a new one.
            gReplyLeftOver = "";
        }

        //Functions that deals with the private backend that is running the msg pump with the FTP Server
        #region private procedures
        private stFTPCmdReturn ReadReply()
        {
            // Reads one complete reply from the control socket and returns its code and text. It
            // starts from any text left over by the previous call and receives until the text ends
            // in a newline with nothing more pending, allowing a 50 ms grace re-check. The final
            // line is the first line with a digit first and a space after the three-digit code,
            // and anything after that line is saved for the next call. On a closed or missing
            // socket it returns code 0 with empty text.
            stFTPCmdReturn Result = new stFTPCmdReturn();
            Result.ReturnText = "";
            // Text the server sent after the previous reply is this reply's start.
            String Raw = gReplyLeftOver;
            gReplyLeftOver = "";
            int BytesRec = 0;

            //Start timeout timer, create and use a timer that performe a callback every 1000ms
            //that then determines if a timeout has occoured. Timeout is detected by checking
            //the gLastDataRecived buffer
            gLastDataRecived = DateTime.Now;
            gTime.Change(1000, 1000);
            // When the left-over already holds a complete reply and the socket is empty, no
            // Receive happens and the reply is served from memory.
            while (!Raw.EndsWith("\n") || (gClientSocket != null && gClientSocket.Available != 0))
            {
                try
                {
                    if (gClientSocket == null || !gClientSocket.Connected)
                        return Result;
                    BytesRec = gClientSocket.Receive(gByteBuffer, gByteBuffer.Length, SocketFlags.None);
                }
                catch (Exception ex)
                {
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, ex.Message);
                    return Result;
                }
                // 0 bytes means the server closed the connection, so no reply can come.
                if (BytesRec == 0)
                {
                    FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, "The server closed the connection");
                    return Result;
                }
                Raw += ASCII.GetString(gByteBuffer, 0, BytesRec);


                gLastDataRecived = DateTime.Now;

                // The 50 ms pause below catches reply lines that arrive just after a newline, such
                // as the later lines of a multi-line reply.
                gTotalBytesRecived += BytesRec;
                //A reply is considered complete when it ends with a newline and no more data is available
                if (Raw.EndsWith("\n") && gClientSocket.Available == 0)
                {
                    //Wait allittle bit
                    Thread.Sleep(50);
                    if (gClientSocket.Available == 0)
                        break;
                    continue;
                }
            }
            //Stop Timeout timer
            gTime.Change(0, 0);


            //Separate the output line by line, the last line longer than 4 chars holds the reply code
            char[] chars = new char[] { '\n' };
            string[] RawStrings = Raw.Split(chars);                
            // A reply ends at its first line that holds the code and a space. What came after it,
            // such as the 226 that follows a 125 at once, is kept for the next ReadReply.
            for (int k = 0; k < RawStrings.Length - 1; k++)
            {
                if (RawStrings[k].Length > 3 && Char.IsDigit(RawStrings[k][0]) && RawStrings[k][3] == ' ')
                {
                    gReplyLeftOver = String.Join("\n", RawStrings, k + 1, RawStrings.Length - k - 1);
                    Raw = RawStrings[k];
                    Array.Resize(ref RawStrings, k + 2);
                    RawStrings[k + 1] = "";
                    break;
                }
            }

            // This search runs backwards from the last element. After the trim above, that element
            // is empty and i stops before index 0, so Raw keeps the matched line.
            int i = RawStrings.Length - 1;
            while (i > 0)
            {
                if (RawStrings[i].Length > 4)
                {
                    Raw = RawStrings[i];
                    break;
                }
                i--;
            }
            if (Raw.EndsWith("\r"))
                Raw = Raw.Remove(Raw.Length - 1, 1);

            if (gDebug)
            {
                if (gClientSocket != null && gClientSocket.Available != 0 && gClientSocket.Connected)
                {
                    FireDebugCallback(gClientSocket.Available + " bytes of data still left in buffer");
                }
            }

            // Every line of the reply is echoed to the console except the last element, which is
            // the empty text after the final newline.
            for (i = 0; i < RawStrings.Length-1; i++)
            {
                FireConsoleCallback(RawStrings[i]);
            }

            try
            {
                // The first three characters are the code. For example, "257 \"/pub\" is current"
                // gives 257. Text that does not parse runs CleanUp and returns code 0.
                Result.ReturnCode = Int32.Parse(Raw.Substring(0, 3));
            }
            catch (Exception ex)
            {
                SendErrorReport(ex, "The Raw that failed to parse: "+Raw);
                FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, ex.Message);
                CleanUp();
                Result.ReturnCode=0;
            }
            // The code and the following space are removed, so ReturnText for "213 1048576" is
            // "1048576".
            Result.ReturnText = Raw.Remove(0, 4);

            return Result;
        }

        /// <summary>
        /// Sends a command and reads its reply with no pause.
        /// </summary>
        private stFTPCmdReturn SendCommand(string FTPCommand)
        {
            return (SendCommand(FTPCommand, -1));
        }

        /// <summary>
        /// Sends one command line and returns the server's reply. WaitTime, in ms, pauses between
        /// sending and reading, and only values above 0 do. A missing or unconnected socket, or a
        /// send failure, returns an empty result with code 0. Every caller checks codes, so code 0
        /// takes their failure branch. No reply is read while gConnected is false.
        /// </summary>
        private stFTPCmdReturn SendCommand(string FTPCommand, int WaitTime)
        {
            // Line breaks are removed so the text stays one command line. The terminator is added
            // below.
            if (FTPCommand != null)
                FTPCommand = FTPCommand.Replace("\r", "").Replace("\n", "");
            // Remote paths are kept with backslashes; they reach the server with '/', which
            // UNIX and Windows servers both take. User names and passwords are sent as given.
            if (FTPCommand != null && !FTPCommand.StartsWith("USER ") && !FTPCommand.StartsWith("PASS "))
                FTPCommand = FTPCommand.Replace('\\', '/');
            // For example, "CWD \pub\docs" goes out as "CWD /pub/docs\r\n" in ASCII.
            Byte[] CmdBytes = System.Text.Encoding.ASCII.GetBytes((FTPCommand + "\r\n").ToCharArray());
            // The password is replaced in anything printed, while the real text is what is sent.
            string LogCommand = (FTPCommand != null && FTPCommand.StartsWith("PASS ")) ? "PASS XXXXXXXX" : FTPCommand;

            if (gDebug)
            {
                FireDebugCallback("Sent command: '" + LogCommand + "' wait time: " + WaitTime);
            }

            if ((gClientSocket == null) || (!gClientSocket.Connected))
            {
                FireErrorCallback(eFTPConnectionErrors.NotConnected, "Tried to send command " + LogCommand + " when not connected");
                return new stFTPCmdReturn();
            }

            //Send our command to the FTP server
            try
            {
                gTotalBytesSent += gClientSocket.Send(CmdBytes, CmdBytes.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {         
                FireErrorCallback(eFTPConnectionErrors.TerminatedConnection, ex.Message);
                return new stFTPCmdReturn();
            }

            if (WaitTime > 0)
            {
                Thread.Sleep(WaitTime);
            }
            if (gConnected)
                return ReadReply();
            else
                return new stFTPCmdReturn();

        }

        /// <summary>
        /// Sets the transfer type: "TYPE I" for byte-exact file transfers, "TYPE A" for text.
        /// Unrecognised reply codes are reported, and with an error handler set that closes the
        /// connection.
        /// </summary>
        private void SetBinaryMode(bool BinaryMode)
        {
            stFTPCmdReturn ReturnCode;
            if (BinaryMode)
            {
                ReturnCode = SendCommand("TYPE I");
            }
            else
            {
                ReturnCode = SendCommand("TYPE A");
            }

            switch (ReturnCode.ReturnCode)
            {
                case 200:
                case 226:
                case 250:
                case 257:
                    break;
                default:
                    SendErrorReport(new Exception("unknown return code in SetBinaryMode"),
                                    "Handled exception: FTPReturn.ReturnCode " + ReturnCode.ReturnCode);
                    FireErrorCallback(eFTPConnectionErrors.Unkown, ReturnCode, "The FTP server returned a unknown return code: "+ReturnCode.ReturnCode);
                    break;
            }
        }

        /// <summary>
        /// Opens a local file for reading or writing. A missing file is created empty. An existing
        /// one is opened with OpenOrCreate, which keeps its contents and starts at position 0, so
        /// the download paths seek to its end to resume and delete it first to replace it. Any
        /// failure prints the reason and returns null, and every caller checks for null.
        /// </summary>
        private FileStream GetLocalFileStream(string FileName)
        {
            if (!File.Exists(FileName))
            {
                try
                {
                    FileStream f=File.Create(FileName);
                    return f;
                }
                catch (Exception Ex)
                {
                    FireConsoleCallback("Unable to access " + FileName + " because of: " + Ex.Message);
                    return null;
                }
            }
            try
            {
                FileStream f = new FileStream(FileName, System.IO.FileMode.OpenOrCreate);
                return f;
            }
            catch(Exception Ex)
            {
                FireConsoleCallback("Unable to access " + FileName + " because of: " + Ex.Message);
                return null;
            }
            
        }

        /// <summary>
        /// Runs on the progress timer thread. It does nothing until some bytes have moved.
        /// Otherwise it may request a new buffer size, refreshes gLastDataRecived, adds a sample to
        /// gTimeLeft, and calls the progress handler with (bytes done, target size). Refreshing
        /// gLastDataRecived here means the 15-second watchdog cannot fire while progress reports
        /// are running.
        /// </summary>
        private void cbDoPogressReport(object stateInfo)
        {
            if (gBytesRecivedorSent <= 0)
                return;

            // A size is measured only when the countdown is 0. A change sets the countdown to 5,
            // so the next five reports only count down before the size is checked again.
            if (gAutomaticBufferSizeAdjustment && gReciveTimesSinceLastBufferSizeTime == 0)
            {
                int NewBufferSize=GetBufferSize();
                if (NewBufferSize != gByteBuffer.Length)
                {
                    gNewBufferSize = NewBufferSize;
                    gReciveTimesSinceLastBufferSizeTime = 5;
                    gGetNewBufferSize = true;
                }
            }
            else if (gAutomaticBufferSizeAdjustment)
                gReciveTimesSinceLastBufferSizeTime--;

            gLastDataRecived = DateTime.Now;
            // Downloads sample the received total and uploads the sent total. Each adds the
            // current file's counter.
            if (gIsCurrentlyDownloading)
                gTimeLeft.AddSample(gTotalBytesRecived + gBytesRecivedorSent);
            else
                gTimeLeft.AddSample(gTotalBytesSent + gBytesRecivedorSent);

            if (eFileProgress != null && gConnected)
                eFileProgress(gBytesRecivedorSent, gTargetFileSize);
        }

        /// <summary>
        /// Maps the average rate from gTimeLeft to a buffer size that doubles with each doubling of
        /// the rate. For example, 150 KB/s is 153600 bytes, which passes the 131072 threshold, so
        /// 4096 is returned. Rates below 32 KB/s use 512, the starting size.
        /// </summary>
        private int GetBufferSize()
        {
            long BPS=gTimeLeft.GetAvrBytesPrSec();
            //>=256KB
            if(BPS>=(256*1024))
                return(8192);
            //>=128
            if (BPS >= (128 * 1024))
                return (4096);

            //>=64
            if (BPS >= (64 * 1024))
                return (2048);

            //>=32
            if (BPS >= (32 * 1024))
                return (1024);

            return (512);
        }

        /// <summary>
        /// Fills in the application folder, assembly name and version, asks that the application
        /// stay open, and passes the exception with the extra text to AddExeception. It is static,
        /// so it uses no connection state.
        /// </summary>
        private static void SendErrorReport(Exception Ex, string ExtraInfo)
        {
            AppErrorReport.SubmitError e = new AppErrorReport.SubmitError();
            e.HostApplicationDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\www.SolreRen.com";
            e.ApplicationName = Assembly.GetExecutingAssembly().GetName().Name;
            e.ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            e.CloseApplicationWhenDone = false;

            e.AddExeception(Ex, "Handled exception: " + ExtraInfo);
        }
        #endregion

        #region firecallback functions
        /// <summary>
        /// For example, ReturnText "File unavailable" with code 550 and empty ErrorText gives "File
        /// unavailable (550 )". A non-empty ErrorText is placed in front with " FTP server
        /// returned: " between.
        /// </summary>
        internal void FireErrorCallback(eFTPConnectionErrors Error, stFTPCmdReturn FTPReturn, string ErrorText)
        {
            string SendString;   
            if (string.IsNullOrEmpty(ErrorText))
                SendString = FTPReturn.ReturnText + " (" + FTPReturn.ReturnCode + " )";
            else
                SendString = ErrorText + " FTP server returned: " + FTPReturn.ReturnText + " (" + FTPReturn.ReturnCode + " )";

            FireErrorCallback(Error, SendString);
        }

        /// <summary>
        /// Only the first error after InternalConnect does anything, because the latch is set even
        /// when no handler exists. With a handler, CleanUp runs before it is called, so the handler
        /// sees the connection already closed. A null text is sent as empty, and any text is
        /// trimmed.
        /// </summary>
        internal void FireErrorCallback(eFTPConnectionErrors Error, string ErrorText)
        {
            if (gCriticalErrorClosing)
                return;
            gCriticalErrorClosing=true;
            if (eConnError == null)
                return;
            if (ErrorText == null)
                ErrorText = "";
            CleanUp();
            eConnError(Error, ErrorText.Trim());
        }
        /// <summary>
        /// Prints only when gDebug is on and a console handler is set.
        /// </summary>
        private void FireDebugCallback(string DebugText)
        {
            if (!gDebug)
                return;
            if (eConsolePrint == null)
                return;

            eConsolePrint(DebugText.Trim());
        }
        /// <summary>
        /// Unlike the debug path, this prints whenever a console handler is set.
        /// </summary>
        internal void FireConsoleCallback(string DebugText)
        {
            
            if (eConsolePrint == null)
                return;

            eConsolePrint(DebugText.Trim());
        }
        #endregion
    }
}
