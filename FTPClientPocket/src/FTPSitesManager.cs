/*
 * Holds the saved FTP sites and the application settings in memory and persists both to a single
 * XML file. ReadFile should run first: it resets the settings to defaults and records the file
 * path that WriteFile later reuses. If the file exists, ReadFile replaces the site list with the
 * valid Sites elements, overlays settings from AppSettings, and sorts the list by name. WriteFile
 * rebuilds the file from scratch: one Sites element per list entry, then one AppSettings element.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using SolreRen.UtilityClasses;
using SolreRen.AutomaticUpdateSystems;
using System.Windows.Forms;

namespace FTP_Client_Pocket {
  static internal class FTPSitesManager {

    #region Fileds & Properies

    /// <summary>
    /// Shared by ReadFile and WriteFile. The List setter swaps the reference, so a later WriteFile
    /// saves whatever list was assigned.
    /// </summary>
    static private List<stFTPSite> gFTPSites = new List<stFTPSite>();
    public static stSettings Settings;

    /// <summary>
    /// Only ReadFile assigns this, so WriteFile has no path to write to until ReadFile has run.
    /// </summary>
    static private string gXmlFile;

    public static string XmlFile {
      get { return gXmlFile; }
    }

    public static List<stFTPSite> List {
      get { return gFTPSites; }
      set { gFTPSites = value; }
    }

    #endregion

    #region Public Types

    public enum eFTPStationStatus {
      UnkownProblem,
      WrongAddress,
      WrongUserName,
      WrongPort,
      Good
    }

    /// <summary>
    /// Because this is a value type, an item taken from List is a copy, and edits to it must be
    /// written back into the list. Equality looks only at Name and RemoteAddress, so entries that
    /// differ only in port, credentials or counters compare equal.
    /// </summary>
    public struct stFTPSite {
      public string Name;
      public string RemoteAddress;
      public int Port;
      public string UserName;
      public string Password;

      public long DataRecived;
      public long DataSent;

      public override bool Equals(Object obj) {
        stFTPSite Site1 = this;
        stFTPSite Site2 = (stFTPSite)obj;

        if (Site1.Name == Site2.Name && Site1.RemoteAddress == Site2.RemoteAddress)
          return true;

        return false;
      }

      public static bool operator ==(stFTPSite Site1, stFTPSite Site2) {
        if (Site1.Name == Site2.Name && Site1.RemoteAddress == Site2.RemoteAddress)
          return true;

        return false;
      }

      public static bool operator !=(stFTPSite Site1, stFTPSite Site2) {
        if (Site1.Name == Site2.Name && Site1.RemoteAddress == Site2.RemoteAddress)
          return false;

        return true;
      }

      /// <summary>
      /// Any call throws, so this type cannot serve as a key in hash-based collections such as
      /// Dictionary or HashSet.
      /// </summary>
      public override int GetHashCode() {
        throw new Exception("GetHashCode() is not added");
      }
    }

    public struct stSettings {
      public bool AutoBufferSize;
      public float UIScale;
      public bool SendCrashReports;
      public string LastLocalFolder;

      public ExVersion SkipBellow;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// The checks run in a fixed order and the first failure decides the result. For example, port
    /// 0 with an empty user name returns WrongPort. UnkownProblem is never returned here.
    /// </summary>
    public static eFTPStationStatus IsValidFTPSite(ref stFTPSite FTPSite) {
      // Ports from 1 through 65535 pass this check.
      if (FTPSite.Port <= 0 || FTPSite.Port > 65535)
        return eFTPStationStatus.WrongPort;

      if (FTPSite.UserName.Length == 0)
        return eFTPStationStatus.WrongUserName;

      if (FTPSite.RemoteAddress.Length == 0)
        return eFTPStationStatus.WrongAddress;

      // FTPSite is the caller's struct, so this fallback name reaches the caller and the list.
      if (FTPSite.Name.Length == 0)
        FTPSite.Name = FTPSite.RemoteAddress;

      return eFTPStationStatus.Good;
    }

    /// <summary>
    /// LastLocalFolder is left unchanged. UIScale depends on the primary screen height: 640 gives
    /// 1.3, while 320 or exactly 400 gives 1.0.
    /// </summary>
    public static void SetDefaultSettings() {
      FTPSitesManager.Settings.SkipBellow = new ExVersion("0.0.0.1", false);
      FTPSitesManager.Settings.AutoBufferSize = true;
      FTPSitesManager.Settings.SendCrashReports = true;

      if (Screen.PrimaryScreen.Bounds.Height > 400) {
        FTPSitesManager.Settings.UIScale = 1.3f;
      } else {
        FTPSitesManager.Settings.UIScale = 1.0f;
      }
    }

    public static void WriteFile() {
      XmlDocument doc = new XmlDocument();
      if (File.Exists(gXmlFile))
        File.Delete(gXmlFile);

      // Writes only a skeleton: the XML declaration and an open Root element. Close ends Root and
      // releases the file, so the Load below reads a complete document.
      XmlTextWriter writer = new XmlTextWriter(gXmlFile, System.Text.Encoding.UTF8);
      {
        writer.Formatting = Formatting.Indented;
        writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
        writer.WriteStartElement("Root");
        writer.Close();
      }

      doc.Load(gXmlFile);

      XmlNode root = doc.DocumentElement;
      XmlElement newNode;

      // Each site becomes one Sites element, with every field stored as an attribute string.
      foreach (stFTPSite Site in FTPSitesManager.gFTPSites) {
        newNode = doc.CreateElement("Sites");
        root.AppendChild(newNode);

        newNode.SetAttribute("Name", Site.Name);
        newNode.SetAttribute("RemoteAddress", Site.RemoteAddress);
        newNode.SetAttribute("Port", Site.Port.ToString());
        newNode.SetAttribute("UserName", Site.UserName);
        // The password is stored encrypted for this user (DPAPI), in base64.
        newNode.SetAttribute("ProtectedPassword", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Site.Password ?? ""), null, DataProtectionScope.CurrentUser)));

        newNode.SetAttribute("DataRecived", Site.DataRecived.ToString());

        newNode.SetAttribute("DataSent", Site.DataSent.ToString());
      }

      {
        // AppSettings is appended after all Sites elements. Booleans are saved through ToString as
        // "True" or "False".
        newNode = doc.CreateElement("AppSettings");
        newNode.SetAttribute("AutoBufferSize", Settings.AutoBufferSize.ToString());

        newNode.SetAttribute("SkipBellow", Settings.SkipBellow.ToString());
        newNode.SetAttribute("UIScale", FTPSitesManager.Settings.UIScale.ToString());

        newNode.SetAttribute("SendCrashReports", FTPSitesManager.Settings.SendCrashReports.ToString());
        newNode.SetAttribute("LastLocalFolder", FTPSitesManager.Settings.LastLocalFolder);

        root.AppendChild(newNode);

        doc.Save(gXmlFile);
      }
    }

    /// <summary>
    /// Defaults are applied first, so a missing file, element or attribute keeps the default value.
    /// A missing file returns before the Clear below, so the current list is kept.
    /// </summary>
    public static void ReadFile(string XmlFile) {
      SetDefaultSettings();
      gXmlFile = XmlFile;

      if (!File.Exists(gXmlFile))
        return;

      FTPSitesManager.gFTPSites.Clear();
      XmlTextReader reader = new XmlTextReader(gXmlFile);
      // With no resolver, external resources referenced by the document are not fetched while
      // parsing.
      reader.XmlResolver = null;
      // The reader is forward-only and acts on matching elements at any depth. If several
      // AppSettings elements appear, the last one wins.
      while (reader.Read()) {
        XmlNodeType nType = reader.NodeType;

        if (nType == XmlNodeType.Element) {
          string temp;
          if (reader.Name == "Sites") {
            stFTPSite Site = new stFTPSite();
            Site.Name = reader.GetAttribute("Name");
            Site.RemoteAddress = reader.GetAttribute("RemoteAddress");
            // 21 is passed as the fallback for the port.
            Site.Port = UtilFunctions.GetIntFromString(reader.GetAttribute("Port"), 21);
            Site.UserName = reader.GetAttribute("UserName");
            // A file written before passwords were encrypted holds the plain Password.
            temp = reader.GetAttribute("ProtectedPassword");
            try {
              Site.Password = temp == null ? reader.GetAttribute("Password") : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(temp), null, DataProtectionScope.CurrentUser));
            } catch (CryptographicException) {
              // Encrypted by another user or machine, the password has to be entered again.
              Site.Password = "";
            }

            Site.DataRecived = UtilFunctions.GetLongFromString(reader.GetAttribute("DataRecived"), 0);

            Site.DataSent = UtilFunctions.GetLongFromString(reader.GetAttribute("DataSent"), 0);

            // Entries that fail validation are dropped without notice. Passing by ref lets an
            // empty Name take the address before the entry is added.
            if (IsValidFTPSite(ref Site) == eFTPStationStatus.Good)
              FTPSitesManager.gFTPSites.Add(Site);
          } else if (reader.Name == "AppSettings") {
            temp = reader.GetAttribute("AutoBufferSize");
            Settings.AutoBufferSize = UtilFunctions.GetBoolFromString(temp, true);

            temp = reader.GetAttribute("SendCrashReports");
            // The fallback passed here is false, while SetDefaultSettings uses true. An explicit
            // attribute therefore decides the value.
            Settings.SendCrashReports = UtilFunctions.GetBoolFromString(temp, false);

            temp = reader.GetAttribute("UIScale");
            Settings.UIScale = UtilFunctions.GetFloatFromString(temp, 1);
            // Scales outside 1 to 2 become 1. For example, 2.5 becomes 1 and 1.3 is kept.
            if (Settings.UIScale < 1 || Settings.UIScale > 2)
              Settings.UIScale = 1;

            Settings.LastLocalFolder = reader.GetAttribute("LastLocalFolder");

            // Written by WriteFile as ExVersion.ToString(), e.g. "1.2.3.4 BETA".
            temp = reader.GetAttribute("SkipBellow");
            if (temp != null)
              Settings.SkipBellow = UtilFunctions.GetExVersionFromString(temp);
          }
        }
      }

      reader.Close();
      // The list ends up ordered by Name, ignoring case.
      gFTPSites.Sort(StationListSorters.StationAlfaSort);
    }

    #endregion

  }
}
