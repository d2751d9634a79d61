/*
 * Orders FTP site entries by name, ignoring case, by casting both objects to
 * FTPSitesManager.stFTPSite and comparing their Name values with a CaseInsensitiveComparer.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace FTP_Client_Pocket
{
    class FTPSitesCompare : IComparer
    {
        private CaseInsensitiveComparer gCISC;

        public FTPSitesCompare()
        {
            this.gCISC = new CaseInsensitiveComparer();

        }

        #region IComparer Members



        int IComparer.Compare(Object x, Object y)
        {
            // If either argument is not a stFTPSite, this cast throws InvalidCastException.
            FTPSitesManager.stFTPSite tmpX = (FTPSitesManager.stFTPSite)x;
            FTPSitesManager.stFTPSite tmpY = (FTPSitesManager.stFTPSite)y;
            return this.gCISC.Compare(tmpX.Name, tmpY.Name);
        }

        #endregion
    }
}
