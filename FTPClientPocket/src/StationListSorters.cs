/*
 * Compares FTP sites by Name while ignoring case, matching the Comparison signature that List.Sort
 * uses when sites are loaded.
 */
using System.Collections;

namespace FTP_Client_Pocket {
  static class StationListSorters {

    #region Fileds & Properties

    static private CaseInsensitiveComparer gCISC = new CaseInsensitiveComparer();

    #endregion

    #region Public Methods

    public static int StationAlfaSort(FTPSitesManager.stFTPSite x, FTPSitesManager.stFTPSite y) {
      return gCISC.Compare(x.Name, y.Name);
    }

    #endregion

  }
}
