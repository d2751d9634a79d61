/*
 * Downloads one HTTP resource on a background thread, either into a byte array exposed as
 * DownloadedContent or into a local file, and reports the outcome through per-instance callbacks
 * that all carry the client ID. Download and DownloadFile reset the shared fields, record the
 * target and start DownloadWorker. The worker fetches the response, picks a buffering strategy
 * from the Content-Length, reads in blocks and then fires either the error callback (through
 * FireErrorCB) or the done callback. Stop and Dispose talk to the running worker only through
 * fields: the stop flag it polls and the Disposing status that suppresses its callbacks.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;

namespace SolreRen.AutomaticUpdateSystems
{
    /// <summary>
    /// Each Download or DownloadFile call starts a new worker thread without waiting for any
    /// earlier one, so one instance is meant to run one transfer at a time.
    /// </summary>
    public class HttpDownloader : IDisposable
    {
        public HttpDownloader()
        {
            // Random.Next(1, Int32.MaxValue) yields 1 through Int32.MaxValue - 1, so a generated
            // ID is never 0.
            this.gClientID = new Random().Next(1,Int32.MaxValue);
        }
        public HttpDownloader(int ClientID)
        {
            this.gClientID = ClientID;
        }

        #region CallBack stuff

        /// <summary>
        /// ClearGlobalVariables sets NoErrors at the start of each transfer, and the worker sets
        /// SuccesfullDownloaded only on a normal finish. Disposing is never reset once set, so the
        /// status stays Disposing for the rest of the instance's life.
        /// </summary>
        public enum eDownloadStatus
        {
            SuccesfullDownloaded,
            NoErrors,
            UnkownError,
            FileNotThere,
            FailedToGetFileStream,
            FailedToReadFromRemoteSite,
            FailedToWriteToLocalFile,
            Disposing,
        }

        public delegate void dOnError(int ClientID, eDownloadStatus ErrorType);
        public delegate void dOnDoneWorking(int ClientID);
        public delegate void dOnProgressReports(int ClientID, long BytesRead, long TotalBytes);

        private event dOnError eError;
        /// <summary>
        /// Ends a failed transfer: it records the status, clears IsWorking and invokes the error
        /// callback. When data was being collected in the growing MemoryStream, the bytes received
        /// so far are first moved into DownloadedContent.
        /// </summary>
        private void FireErrorCB(eDownloadStatus ET)
        {
            // After Dispose no status change and no callback happens, so the caller hears nothing
            // from a disposed instance.
            if (this.gDownloadStatus == eDownloadStatus.Disposing)
                return;
            if (this.gWriteToMemoryBuffer)
            {
                gDownloadedContent = gBuffer.ToArray();
                gBuffer.Close();
                gBuffer = null;
            }
            this.gDownloadStatus = ET;

            gIsWorking = false;
            if (eError != null)
                eError.Invoke(gClientID, ET);
        }

        private event dOnDoneWorking eDoneWorking;

        private event dOnProgressReports eProgressReports;

        /// <summary>
        /// This function gets called when a error gets fired and if there is no callback then this function will stay null
        /// </summary>
        public dOnError cbOnError { get { return this.eError; } set { this.eError = value; } }

        /// <summary>
        /// This call back happends whenever the class is done whith downloading the file.
        /// </summary>
        public dOnDoneWorking cbOnDoneWorking { get { return this.eDoneWorking; } set { this.eDoneWorking = value; } }

        public dOnProgressReports cbProgressReports { get { return eProgressReports; } set { this.eProgressReports = value; } }

        #endregion

        #region Public Get Set Functions
        public bool IsWorking { get { return this.gIsWorking; } set { this.gIsWorking = value; } }
        public eDownloadStatus DownloadStatus { get { return this.gDownloadStatus; } set { this.gDownloadStatus = value; } }
        public string LocalFile { get { return this.gLocalFile; } set { this.gLocalFile = value; } }
        public int ClientID { get { return this.gClientID; } set { this.gClientID = value; } }
        public byte[] DownloadedContent { get { return this.gDownloadedContent; } }
        #endregion

        private int gClientID;
        private byte[] gDownloadedContent;
        private string gLocalFile;
        private string gRemoteURL;
        private bool gDownloadToMemory;

        /// <summary>
        /// Used both as the block size for each read and as the initial capacity of the growing
        /// MemoryStream.
        /// </summary>
        const int BufferSize = 2048;

        /// <summary>
        /// Polled by the worker at the top of each read loop; setting it does not interrupt a read
        /// already in progress.
        /// </summary>
        private bool gStopDownload;

        private bool gIsWorking;
        private eDownloadStatus gDownloadStatus;

        private Thread gWorkerThread;

        /// <summary>
        /// True only for a download to memory whose response has no Content-Length. In that case
        /// gBuffer collects the data and must be turned into DownloadedContent when the transfer
        /// ends.
        /// </summary>
        private bool gWriteToMemoryBuffer;
        private MemoryStream gBuffer;

        #region Public Calling functions

        /// <summary>
        /// Returns at once. The bytes appear in DownloadedContent once cbOnDoneWorking fires, or
        /// the error callback fires instead.
        /// </summary>
        public void Download(string FileURL)
        {
            this.ClearGlobalVariables();
            this.gIsWorking = true;

            this.gDownloadToMemory = true;

            this.gRemoteURL = FileURL;
            string tName = "Download thread - " + FileURL;
            // The prefix is 18 characters long, so any URL of 102 characters or more makes a name
            // of at least 120. Such threads are named with the client ID instead.
            if (tName.Length >= 120)
                tName = "Download thread - " + this.gClientID;

            this.gWorkerThread = new Thread(DownloadWorker);
            this.gWorkerThread.Name = tName;
            this.gWorkerThread.Start();
        }

        /// <summary>
        /// Returns at once. The file at FilePath is opened only after the server has answered, with
        /// FileMode.Create, which replaces any existing file of that name.
        /// </summary>
        public void DownloadFile(string FileURL, string FilePath)
        {
            this.ClearGlobalVariables();
            this.gIsWorking = true;

            this.gDownloadToMemory = false;

            this.gLocalFile = FilePath;
            this.gRemoteURL = FileURL;

            string tName = "Download thread - " + FileURL;
            if (tName.Length >= 120)
                tName = "Download thread - " + this.gClientID;

            this.gWorkerThread = new Thread(DownloadWorker);
            this.gWorkerThread.Name = tName;
            this.gWorkerThread.Start();
        }

        /// <summary>
        /// The worker thread is not joined, so it may still be running after Dispose returns. The
        /// Disposing status stops its final success callback, and the stop flag, raised after the
        /// fields are cleared, ends it at its next read.
        /// </summary>
        public void Dispose()
        {
            // This must come before ClearGlobalVariables, which keeps a Disposing status instead
            // of resetting it to NoErrors.
            this.gDownloadStatus = eDownloadStatus.Disposing;
            this.ClearGlobalVariables();
            this.Stop();
            this.gIsWorking = false;
        }

        /// <summary>
        /// The worker sees the flag at its next loop pass, closes the file and the response, and
        /// returns without any callback. The status is left as it was.
        /// </summary>
        public void Stop()
        {
            this.gIsWorking = false;
            this.gBuffer = null;
            this.gWriteToMemoryBuffer = false;
            this.gStopDownload = true;
            this.gDownloadedContent = null;
        }
        #endregion

        #region Private Misc functions
        /// <summary>
        /// Resets every per-transfer field and lowers the stop flag. Both public download calls
        /// then raise IsWorking again.
        /// </summary>
        private void ClearGlobalVariables()
        {
            if (this.gDownloadStatus != eDownloadStatus.Disposing)
                this.gDownloadStatus = eDownloadStatus.NoErrors;
            this.gBuffer = null;
            this.gWriteToMemoryBuffer = false;
            this.gIsWorking = false;
            this.gDownloadToMemory = false;
            this.gLocalFile = null;
            this.gRemoteURL = null;
            this.gDownloadedContent = null;
            this.gStopDownload = false;
        }
        #endregion

        /// <summary>
        /// Runs on the worker thread. It opens the response, then opens the destination stream,
        /// reads in a loop that adjusts each request size, and finally flushes the data and reports
        /// the result. Each failure path closes what it opened and returns through FireErrorCB.
        /// </summary>
        private void DownloadWorker()
        {
            HttpWebRequest RemoteFileRequest = null;
            HttpWebResponse RemoteFileResponse = null;
            try
            {
                RemoteFileRequest = (HttpWebRequest)WebRequest.Create(this.gRemoteURL);
                RemoteFileResponse = (HttpWebResponse)RemoteFileRequest.GetResponse();
            }
            catch (WebException wEx)
            {
                // A WebException can carry its own error response, which is closed here together
                // with the request.
                if (wEx.Response != null)
                    wEx.Response.Close();
                if (RemoteFileResponse != null)
                    RemoteFileResponse.Close();
                if (RemoteFileRequest != null)
                    RemoteFileRequest.Abort();

                // A 404 is detected by a protocol-error status together with "404" in the message
                // text. Every other web failure is reported as UnkownError.
                if (wEx.Status == WebExceptionStatus.ProtocolError && wEx.Message.IndexOf("404") != -1)
                {
                    FireErrorCB(eDownloadStatus.FileNotThere);
                    return;
                }
                FireErrorCB(eDownloadStatus.UnkownError);
                return;

            }
            catch
            {
                if (RemoteFileResponse != null)
                    RemoteFileResponse.Close();
                if (RemoteFileRequest != null)
                    RemoteFileRequest.Abort();
                FireErrorCB(eDownloadStatus.UnkownError);
                return;
            }

            // ContentLength is -1 when the server sends no length, and the rest of the worker
            // treats -1 as "unknown, read until the stream ends".
            int eTotalBytes = (int)RemoteFileResponse.ContentLength;
            int eBytesRead = 0;
            int eBytesToRead;
            bool eBufferDownload = false;
            byte[] eBuffer = null;

            BinaryReader eSrFromRemote;
            BinaryWriter eSrToLocalFile = null;

            try
            {
                //Read from
                eSrFromRemote = new BinaryReader(RemoteFileResponse.GetResponseStream());
                //Write to
                if (!this.gDownloadToMemory)
                {
                    // The file is created here, so a failure to create it is reported as
                    // FailedToGetFileStream, not FailedToWriteToLocalFile.
                    FileStream fs = new FileStream(this.gLocalFile, FileMode.Create, FileAccess.Write);
                    eSrToLocalFile = new BinaryWriter(fs);
                }

            }
            catch
            {
                if (RemoteFileResponse != null)
                    RemoteFileResponse.Close();
                if (RemoteFileRequest != null)
                    RemoteFileRequest.Abort();
                FireErrorCB(eDownloadStatus.FailedToGetFileStream);
                return;
            }

            if (eTotalBytes != -1)
            {
                // With a known length, a memory download, or a file download of at most 1,000,000
                // bytes, reads straight into a DownloadedContent array of exactly that size. A
                // larger file download goes through 2048-byte blocks written as they arrive.
                if (eTotalBytes <= 1000000 || this.gDownloadToMemory)
                {
                    eBufferDownload = true;
                    this.gDownloadedContent = new byte[eTotalBytes];
                }
            }
            else if (this.gDownloadToMemory)
            {
                // Without a length, a download to memory goes to a growing MemoryStream that is
                // copied to DownloadedContent at the end; a download to a file writes each block.
                gWriteToMemoryBuffer = true;
                this.gBuffer = new MemoryStream(BufferSize);
            }

            if (!eBufferDownload)
                eBuffer = new byte[BufferSize];

            // For example, a known length of 900 asks for 900 bytes at once, while 5000 or an
            // unknown length asks for 2048.
            if (eTotalBytes > BufferSize || eTotalBytes == -1)
                eBytesToRead = BufferSize;
            else
                eBytesToRead = eTotalBytes;

            while (true)
            {
                // This is the only place the worker checks Stop and Dispose, once per block.
                if (this.gStopDownload)
                {
                    if (eSrToLocalFile != null)
                        eSrToLocalFile.Close();
                    RemoteFileResponse.Close();
                    return;
                }

                int eBytesGotten;
                if (eBufferDownload)
                {
                    try
                    {
                        // Each read lands in the final array at offset eBytesRead, so no block
                        // copy is needed.
                        eBytesGotten = eSrFromRemote.Read(this.gDownloadedContent, eBytesRead, eBytesToRead);
                    }
                    catch
                    {
                        if (eSrToLocalFile != null)
                            eSrToLocalFile.Close();
                        if (RemoteFileResponse != null)
                            RemoteFileResponse.Close();
                        if (RemoteFileRequest != null)
                            RemoteFileRequest.Abort();
                        FireErrorCB(eDownloadStatus.FailedToReadFromRemoteSite);
                        return;
                    }
                }
                else
                {
                    try
                    {
                        eBytesGotten = eSrFromRemote.Read(eBuffer, 0, eBytesToRead);
                    }
                    catch
                    {
                        if (eSrToLocalFile != null)
                            eSrToLocalFile.Close();
                        if (RemoteFileResponse != null)
                            RemoteFileResponse.Close();
                        if (RemoteFileRequest != null)
                            RemoteFileRequest.Abort();
                        FireErrorCB(eDownloadStatus.FailedToReadFromRemoteSite);
                        return;
                    }

                    // A read of 0 bytes means the stream has ended; nothing is written and the
                    // loop check below stops.
                    if (eBytesGotten != 0)
                    {
                        try
                        {
                            if (gWriteToMemoryBuffer)
                                this.gBuffer.Write(eBuffer, 0, eBytesGotten);
                            else
                                eSrToLocalFile.Write(eBuffer, 0, eBytesGotten);
                        }
                        catch
                        {
                            if (eSrToLocalFile != null)
                                eSrToLocalFile.Close();
                            if (RemoteFileResponse != null)
                                RemoteFileResponse.Close();
                            if (RemoteFileRequest != null)
                                RemoteFileRequest.Abort();
                            FireErrorCB(eDownloadStatus.FailedToWriteToLocalFile);
                            return;
                        }
                    }
                }

                eBytesRead += eBytesGotten;

                // The loop stops when the known length is reached or a read returns 0. Tracing a
                // length of 5000: 2048 read gives 2048 with 2952 left, so the next request is
                // 2048; that brings the total to 4096 with 904 left, so the next request is 904;
                // then 5000 equals the length and the loop ends.
                if (eBytesRead != eTotalBytes && eBytesGotten != 0)
                {
                    eBytesToRead = eTotalBytes - eBytesRead;
                    // With an unknown length, eTotalBytes - eBytesRead is negative. The -1 test
                    // keeps that value from becoming the next request size, so the request falls
                    // back to 2048.
                    if (eBytesToRead <= BufferSize && eTotalBytes != -1)
                        continue;

                    eBytesToRead = BufferSize;
                }
                else
                    break;
            }

            // A buffered file download has its whole array written only now, after every byte has
            // been received.
            if (!this.gDownloadToMemory)
            {
                if (eBufferDownload)
                    eSrToLocalFile.Write(this.gDownloadedContent, 0, this.gDownloadedContent.Length);
                eSrToLocalFile.Flush();
                eSrToLocalFile.Close();
            }

            if (gWriteToMemoryBuffer)
            {
                this.gDownloadedContent = gBuffer.ToArray();
                this.gBuffer.Close();
                this.gBuffer = null;
            }

            RemoteFileResponse.Close();

            this.gIsWorking = false;
            // IsWorking is already false when the done callback runs. A Disposing status skips
            // both the success status and the callback.
            if (this.gDownloadStatus != eDownloadStatus.Disposing)
            {
                this.gDownloadStatus = eDownloadStatus.SuccesfullDownloaded;
                if (this.eDoneWorking != null)
                    this.eDoneWorking.Invoke(this.gClientID);
            }
        }
    }
}
