
/*
 * Exposes the Internals base as the calls the program uses. Each call either passes straight to an
 * Internal method or picks the active or passive variant by gFTPMode. The state lives in the base:
 * the connected flag, the current folder, the target size and the byte count that drive the speed
 * and time-left strings. Download and Upload set gIsLocked before either variant starts.
 */
namespace FTP_Library
{
    /// <summary>
    /// The FTP client the program holds. Listings and transfers go passive or active as gFTPMode
    /// says; transfers run on a worker thread and end through cbFileUploadOrDownloadDone.
    /// </summary>
    public class FTPClient : Internals
    {
        /// <summary>
        /// Milliseconds between progress reports; 0 reports none.
        /// </summary>
        public int ProgressReportDelay
        {
            // Backed by gProgressReportTime in the base, so a change applies to transfers started
            // after it.
            get { return gProgressReportTime; }
            set { gProgressReportTime = value; }
        }

        public bool AutomaticBufferSizeAdjustment
        {
            get { return gAutomaticBufferSizeAdjustment; }
            set { gAutomaticBufferSizeAdjustment = value; }
        }

        public bool IsConnected
        {
            get { return gConnected; }
        }

        public string CurrentDirectory
        {
            get { return gCurrentDirectoy; }
        }

        public void Connect(string RemoteAddress, int RemotePort, string UserName, string Password)
        {
            // The base takes the user name and password before the address and port, the reverse
            // of this method's order.
            InternalConnect(UserName, Password, RemoteAddress, RemotePort);
        }

        public void Disconnect()
        {
            InternalDisconnect();
        }

        public stDirItem[] GetFileList()
        {
            // The listing always uses the stored current folder, so the caller passes no folder.
            if (gFTPMode == eFTPMode.Active)
                return ActiveModeGetFolderList(gCurrentDirectoy);
            return PassiveModeGetFolderList(gCurrentDirectoy);
        }

        public stDirFilesAndFolders GetAllFilesAndSubDirsList(string FolderName)
        {
            // The folder walk is done in the base; the main window uses only its Files.
            return InternalGetAllFilesAndSubDirsList(FolderName);
        }

        public void ChangeDir(string NewDIR)
        {
            InternalChangeDir(NewDIR);
        }

        public void MakeDir(string DirName)
        {
            InternalMakeDir(DirName);
        }

        public void RemoveDir(string DirName)
        {
            InternalRemoveDir(DirName);
        }

        public void DeleteFile(string FileName)
        {
            InternalDeleteFile(FileName);
        }

        public void RenameFile(string OldFileName, string NewFileName)
        {
            InternalRenameFile(OldFileName, NewFileName);
        }

        /// <summary>
        /// With Resume the transfer goes on from the bytes the target already holds.
        /// </summary>
        public void Download(string RemoteFileName, string LocalFileName, bool Resume = false)
        {
            // Set before either variant starts the transfer.
            gIsLocked = true;
            if (gFTPMode == eFTPMode.Active)
                ActiveModeDownload(RemoteFileName, LocalFileName, Resume);
            else
                PassiveModeDownload(RemoteFileName, LocalFileName, Resume);
        }

        public void Upload(string LocalFileName, string RemoteFileName, bool Resume = false)
        {
            gIsLocked = true;
            if (gFTPMode == eFTPMode.Active)
                ActiveModeUpload(LocalFileName, RemoteFileName, Resume);
            else
                PassiveModeUpload(LocalFileName, RemoteFileName, Resume);
        }

        public string GetSpeedString()
        {
            // The bytes per second measured by gTimeLeft are turned into readable text.
            return SolreRen.UtilityClasses.UtilFunctions.ConvertToSpeedString(gTimeLeft.GetBytesPrSec());
        }

        public string GetTimeleftString()
        {
            // Time left is worked out from the bytes still missing, e.g. a 1,000,000 byte target
            // with 250,000 bytes done passes 750,000.
            return SolreRen.UtilityClasses.UtilFunctions.GetTimeSpanString(gTimeLeft.GetTimeLeft(gTargetFileSize - gBytesRecivedorSent));
        }
    }
}
