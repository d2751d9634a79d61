using System;
using System.Text;


using SolreRen.UtilityClasses;


namespace SolreRen.AutomaticUpdateSystems
{
    /// <summary>
    /// Downloads the first reachable update file from UpdateURLs. It reads the stable and beta
    /// versions and URLs and reports one UpdateCheckDone through the callback.
    /// </summary>
    public class WebUpdateCheck : IDisposable
    {
        /// <summary>
        /// This event happends when the class is done with its executions
        /// </summary>
        public event DoneWithCheck eDoneWithCheck;

        public delegate void DoneWithCheck(UpdateCheckDone CurStatus, WebUpdateCheck iWebUpdateCheck);
        private delegate void UpdateTick();
        private delegate void ProgressUpdate(int NewValue);

        public enum UpdateCheckDone
        {
            NewExeUpdate,
            NewBetaExeUpdate,
            NoUpdates,
            ErrorCheckForUpdate
        }

        /// <summary>
        /// Name of updater (normaly the EXE name + BETA if in the beta channel)
        /// </summary>
        private string gName;

        private bool gForcedUpdateCheck;

        private int gLastUpdateUrlIndex;
        private HttpDownloader gWebDownloader;
        private WebTextFileParser gWTFP;

        private string[] gUpdateURLs;
        private string gReleaseUpdateURL;
        private string gBetaUpdateURL;

        // versions
        private ExVersion gCurrentVersionNumber;
        private ExVersion gBetaSkipVersion;

        private ExVersion gNewStableVersion;
        private ExVersion gNewBetaVersion;

        public WebUpdateCheck()
        {
            gLastUpdateUrlIndex = 0;
            gBetaSkipVersion = new ExVersion(new Version(0, 0, 0, 1), false);
        }

        /// <summary>
        /// Download URL of Stable version
        /// </summary>
        /// <remarks>Only retrive after UpdateCheck</remarks>
        public string ReleaseUpdateURL
        {
            get
            {
                return gReleaseUpdateURL;
            }
            set
            {
                gReleaseUpdateURL = value;
            }
        }

        /// <summary>
        /// Download URL of experimental version
        /// </summary>
        /// <remarks>Only retrive after UpdateCheck</remarks>
        public string BetaUpdateURL
        {
            get
            {
                return gBetaUpdateURL;
            }
            set
            {
                gBetaUpdateURL = value;
            }
        }

        public bool IsForcedUpdateCheck
        {
            get
            {
                return gForcedUpdateCheck;
            }
            set
            {
                gForcedUpdateCheck = value;
            }
        }

        public ExVersion CurrentVersionNumber
        {
            get
            {
                return gCurrentVersionNumber;
            }
            set
            {
                gCurrentVersionNumber = value;
            }
        }

        public string Name
        {
            get
            {
                return gName;
            }
            set
            {
                gName = value;
            }
        }

        /// <summary>
        /// Urls to download from
        /// </summary>
        /// <remarks>client will proceed with next url on failiour</remarks>
        public string[] UpdateURLs
        {
            get
            {
                return gUpdateURLs;
            }
            set
            {
                gUpdateURLs = value;
            }
        }

        /// <summary>
        /// When to skip a Beta one
        /// </summary>
        public ExVersion SkipBetaBellow
        {
            get
            {
                return gBetaSkipVersion;
            }
            set
            {
                gBetaSkipVersion = value;
            }
        }

        public ExVersion NewBetaVersion
        {
            get
            {
                return gNewBetaVersion;
            }
        }

        public ExVersion NewStableVersion
        {
            get
            {
                return gNewStableVersion;
            }
        }


        /// <summary>
        /// Callback funtion to When done
        /// </summary>
        public DoneWithCheck cbDoneWithCheck
        {
            get { return eDoneWithCheck; }
            set { eDoneWithCheck = value; }
        }

        public string GetExtraItemString(string ItemName)
        {
            // Only valid after a download has completed. Before that, gWTFP is null.
            return gWTFP.GetItemString(ItemName);
        }

        public void Dispose()
        {
            if (gWebDownloader != null)
            {
                gWebDownloader.Dispose();
            }
        }

        /// <summary>
        /// Checks for update
        /// </summary>
        public void StartUpdateCheck()
        {
            // cbDoneWithCheck and CurrentVersionNumber must be set first. Every outcome invokes
            // the callback directly.
            StartDownload();
        }

        /// <summary>
        /// Called when driver is compleately downloaded
        /// </summary>
        /// <param name="ClientID">ClientID that invoked this function</param>
        private void cbOnDownloadCompelete(int ClientID)
        {
            // next check starts with the first url again
            gLastUpdateUrlIndex = 0;

            // convert downloaded content to string
            Byte[] ByteContent = gWebDownloader.DownloadedContent;
            // The file is read as UTF-8 "Name: value" lines, with keys "Program Version", "Beta
            // Program Version", "Normal URL" and "Beta URL".
            gWTFP = new WebTextFileParser(System.Text.Encoding.UTF8.GetString(ByteContent, 0, ByteContent.Length), ':');

            // Get Versions
            string Version = gWTFP.GetItemString("Program Version");
            string BetaVersion = gWTFP.GetItemString("Beta Program Version");

            // Update Info
            gReleaseUpdateURL = gWTFP.GetItemString("Normal URL");
            // Both URLs are replaced before validation, even when the check then ends with an
            // error.
            gBetaUpdateURL = gWTFP.GetItemString("Beta URL");

            // Scan for new version
            if (UtilityClasses.UtilFunctions.IsValidVersionNumber(Version) == false ||
                UtilityClasses.UtilFunctions.IsValidVersionNumber(BetaVersion) == false)
            {
                // When either version fails, the NewStableVersion and NewBetaVersion values from
                // the last successful check stay as they were.
                eDoneWithCheck(UpdateCheckDone.ErrorCheckForUpdate, this);
                return;
            }

            gNewStableVersion = new ExVersion(Version, false);
            gNewBetaVersion = new ExVersion(BetaVersion, true);

            // A newer stable release wins over a beta. A beta must be above both the current
            // version and the skip version, and the beta flag is ignored. Example: current 1.2,
            // stable 1.2, beta 1.3 and skip 1.3 give NoUpdates.
            if (gNewStableVersion > gCurrentVersionNumber)
            {
                eDoneWithCheck(UpdateCheckDone.NewExeUpdate, this);
            }
            else if (gNewBetaVersion > gCurrentVersionNumber && gNewBetaVersion > gBetaSkipVersion)
            {
                eDoneWithCheck(UpdateCheckDone.NewBetaExeUpdate, this);
            }
            else
            {
                eDoneWithCheck(UpdateCheckDone.NoUpdates, this);
            }
        }

        private void OnDownloadError()
        {
            // StartDownload already moved the index past the failed URL. With three URLs, the
            // third failure leaves index 3 and ends with an error.
            if (gLastUpdateUrlIndex < gUpdateURLs.Length)
            {
                StartDownload();
            }
            else
            {
                // The next check starts again at the first URL.
                gLastUpdateUrlIndex = 0;
                eDoneWithCheck(UpdateCheckDone.ErrorCheckForUpdate, this);
            }
        }

        private void StartDownload()
        {
            // One downloader and its callbacks are reused for every URL and every check.
            if (gWebDownloader == null)
            {
                gWebDownloader = new HttpDownloader();
                gWebDownloader.cbOnDoneWorking = cbOnDownloadCompelete;
                gWebDownloader.cbOnError = cbOnTransferError;
            }

            // Convert URL To an NONE caching URL
            Random RandGen = new Random();
            // A random query string keeps caches from returning an old copy. UpdateURLs must hold
            // at least one URL with no query of its own.
            string FinalDownloadUrl = gUpdateURLs[gLastUpdateUrlIndex] + "?" + RandGen.Next(Int32.MinValue, Int32.MaxValue);

            gWebDownloader.Download(FinalDownloadUrl);

            // Advanced after starting the download so that OnDownloadError moves on to the next
            // URL.
            gLastUpdateUrlIndex++;
        }

        private void cbUpdateProgress(int ClientID, long BytesRead, long TotalBytes)
        {
            // If you need you can use this to track # of bytes/precentage of file downloaded etc...
            // dont forget that you cant access the UI from a different thread
            // to do that in events that happen other places, use cross threat events, like BeginInvoke, Control.Invoke etc...
        }

        private void cbOnTransferError(int ClientID, HttpDownloader.eDownloadStatus ErrorType)
        {
            OnDownloadError();
        }
    }
}
