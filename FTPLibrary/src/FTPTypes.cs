using System.Net;

namespace FTP_Library
{
    public delegate void FTPConnectionError(eFTPConnectionErrors Error, string ErrorText);
    public delegate void FTPConsolePrint(string Text);
    public delegate void FileProgress(long CurPos, long FullSize);
    public delegate void FileUploadOrDownloadDone(bool Succefull);
    /// <summary>
    /// Asked before existing files are overwritten; true lets the transfer go on.
    /// </summary>
    public delegate bool OverWriteExistingFiles(string[] Files);

    public enum eFTPConnectionErrors
    {
        Unkown,
        NoResponse,
        NotConnected,
        TerminatedConnection,
        ResponseTimeout,
        WrongUserNameOrPassword,
        MalformedPASVReply,
        ErrorRecivingData,
        CannotWriteToHD,
        CannotFindFile
    }

    public enum eRemoteSystemType
    {
        Unkown,
        Windows,
        UNIX_TypeL8
    }

    public enum eFTPMode
    {
        Unkown,
        Active,
        Passive
    }

    /// <summary>
    /// LocalNoDHCP is a self-assigned 169.254.x.x address, Local a private or loopback one.
    /// </summary>
    public enum eIPAddressType
    {
        Internet,
        Local,
        LocalNoDHCP,
        IPV6
    }

    public struct stFTPCmdReturn
    {
        public int ReturnCode;
        public string ReturnText;
    }

    public struct stActiveModePort
    {
        public int PortNumber;
        public string PortMsg;
        public IPAddress IP;
    }

    /// <summary>
    /// One entry of a folder listing. Date is kept as the text the listing gave.
    /// </summary>
    public struct stDirItem
    {
        public string Name;
        public string Date;
        public long FileSize;
        public bool IsFolder;
    }

    public struct stDirFilesAndFolders
    {
        public stDirItem[] Files;
        public stDirItem[] Folders;
    }
}
