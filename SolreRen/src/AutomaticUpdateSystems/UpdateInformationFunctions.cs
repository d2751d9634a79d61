/*
 * Shows an update offer: the update text, the current and new versions, and a rating computed when
 * the form loads. The rating compares the two ExVersion values and their IsBeta flags. Callers set
 * CurrentVersion and NewVersion before the form loads, because Load reads both. After the form
 * closes, the caller reads SkipUpdate. The "Get update" menu opens UpdateURL through
 * UtilFunctions.StartWebPage and then exits the application.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using SolreRen.UtilityClasses;

namespace SolreRen.AutomaticUpdateSystems
{
    public partial class UpdateInformation : Form
    {
        private string gUpdateURL;
        private bool gSkipUpdate;
        private ExVersion gCurVersion;
        private ExVersion gNewVersion;


        public UpdateInformation()
        {
            InitializeComponent();
            // A read-only, borderless text box with the form's background color reads like a
            // multi-line label.
            this.tbUpdateText.BackColor = this.BackColor;

            this.Load += new EventHandler(UpdateInformation_Load);
        }

        /// <summary>
        /// Every branch either sets the rating label's text or hides it, so the designer's
        /// "Required" text is never left showing.
        /// </summary>
        void UpdateInformation_Load(object sender, EventArgs e)
        {
            // A stable new version at or above the current one gets "Highly recommended". A beta
            // new version gets "Recommended" when the current one is also beta, and "Optional"
            // when the current one is stable.
            if (this.gNewVersion >= this.gCurVersion && !this.gNewVersion.IsBeta)
            {
                this.lUpdateStatusValue.Text = "Highly recommended";
                this.lUpdateStatusValue.ForeColor = Color.Red;
            }
            else if (this.gNewVersion >= this.gCurVersion && this.gNewVersion.IsBeta && this.gCurVersion.IsBeta)
            {
                this.lUpdateStatusValue.Text = "Recommended";
                this.lUpdateStatusValue.ForeColor = Color.DarkRed;
            }
            else if (this.gNewVersion >= this.gCurVersion && this.gNewVersion.IsBeta && !this.gCurVersion.IsBeta)
            {
                this.lUpdateStatusValue.Text = "Optional";
                this.lUpdateStatusValue.ForeColor = Color.Green;
            }
            else
            {
                // Reached when the new version is below the current one, so no rating is shown.
                this.lUpdateStatusValue.Visible = false; 
                this.lUpdateType.Visible = false;
            }
        }

        /// <summary>
        /// Only the setter is overridden, so reading Text returns the prefixed string. The
        /// designer's own assignment also passes through here, which gives "Update found for -
        /// UpdateInformation" until a caller sets Text.
        /// </summary>
        public override string Text
        {
	        set
            {
                base.Text = "Update found for - " + value;
            }
        }

        public string UpdateText
        {
            get { return this.tbUpdateText.Text; }
            set { this.tbUpdateText.Text = value; }
        }
        public ExVersion NewVersion
        {
            get { return this.gNewVersion; }
            set
            {
                this.gNewVersion = value;
                this.lNewVersion.Text = "New version: " + value;
            }
        }
        public ExVersion CurrentVersion
        {
            get { return this.gCurVersion; }
            set
            {
                this.gCurVersion = value;
                this.lCurrentVersion.Text = "Current version: " + value;
            }
        }
        /// <summary>
        /// Enables or disables the "Skip this version" menu item.
        /// </summary>
        public bool SkipUpdatePosible
        {
            get { return this.miSkipThisVersion.Enabled; }
            set { this.miSkipThisVersion.Enabled = value; }
        }
        public bool SkipUpdate { get { return this.gSkipUpdate; } set { this.gSkipUpdate = value; } }

        public string UpdateURL { get { return this.gUpdateURL; } set { this.gUpdateURL = value; } }

        /// <summary>
        /// UtilFunctions.StartWebPage ignores launch failures, so the application exits whether or
        /// not the browser started.
        /// </summary>
        private void miGetUpdate_Click(object sender, EventArgs e)
        {
            UtilFunctions.StartWebPage(this.gUpdateURL);
            Application.Exit();
        }

        private void miCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void miSkipThisVersion_Click(object sender, EventArgs e)
        {
            this.gSkipUpdate = true;
            this.Close();
        }

        private void llMoreInfo_Click(object sender, EventArgs e)
        {
            System.Diagnostics.ProcessStartInfo ps = new System.Diagnostics.ProcessStartInfo();
            ps.UseShellExecute = true;
            ps.FileName = "iexplore";
            ps.Arguments = this.gUpdateURL;
            System.Diagnostics.Process.Start(ps);
        }
    }
}
