/*
 * A menu item that also stores one FTPSitesManager.stFTPSite value, set and read through FTPSite.
 */
using System.Windows.Forms;

namespace FTP_Client_Pocket
{
    class MenuItemFTPSite : System.Windows.Forms.MenuItem
    {
        FTPSitesManager.stFTPSite  gFTPSite;

        public FTPSitesManager.stFTPSite  FTPSite
        {
            set
            {
                gFTPSite = value;
            }
            get
            {
                return gFTPSite;
            }
        }
    
    }
}
