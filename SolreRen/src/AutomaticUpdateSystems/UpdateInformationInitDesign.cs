/*
 * Builds the update form's controls, positions and menu. It wires the click handlers that the
 * other half of UpdateInformation defines, and releases the components container on disposal.
 */
namespace SolreRen.AutomaticUpdateSystems
{
    partial class UpdateInformation
    {
       
        private System.ComponentModel.IContainer components;

      
        /// <summary>
        /// Only the components container is released here; the base Form.Dispose handles the child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

       
        /// <summary>
        /// Runs from the constructor before the text box background is copied and before the Load
        /// handler is attached.
        /// </summary>
        private void InitializeComponent()
        {
            this.miMainMenu = new System.Windows.Forms.MainMenu();
            this.miMoreOptions = new System.Windows.Forms.MenuItem();
            this.miSkipThisVersion = new System.Windows.Forms.MenuItem();
            this.miCancel = new System.Windows.Forms.MenuItem();
            this.miGetUpdate = new System.Windows.Forms.MenuItem();
            this.lCurrentVersion = new System.Windows.Forms.Label();
            this.lNewVersion = new System.Windows.Forms.Label();
            this.llMoreInfo = new System.Windows.Forms.LinkLabel();
            this.tbUpdateText = new System.Windows.Forms.TextBox();
            this.lUpdateType = new System.Windows.Forms.Label();
            this.lUpdateStatusValue = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // miMainMenu
            // 
            this.miMainMenu.MenuItems.Add(this.miMoreOptions);
            this.miMainMenu.MenuItems.Add(this.miGetUpdate);
            // 
            // miMoreOptions
            // 
            this.miMoreOptions.MenuItems.Add(this.miSkipThisVersion);
            this.miMoreOptions.MenuItems.Add(this.miCancel);
            this.miMoreOptions.Text = "&More option";
            // 
            // miSkipThisVersion
            // 
            this.miSkipThisVersion.Text = "&Skip this version";
            this.miSkipThisVersion.Click += new System.EventHandler(this.miSkipThisVersion_Click);
            // 
            // miCancel
            // 
            this.miCancel.Text = "Cancel";
            this.miCancel.Click += new System.EventHandler(this.miCancel_Click);
            // 
            // miGetUpdate
            // 
            this.miGetUpdate.Text = "&Get update";
            this.miGetUpdate.Click += new System.EventHandler(this.miGetUpdate_Click);
            // 
            // lCurrentVersion
            // 
            this.lCurrentVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lCurrentVersion.Location = new System.Drawing.Point(3, 50);
            this.lCurrentVersion.Name = "lCurrentVersion";
            this.lCurrentVersion.Size = new System.Drawing.Size(237, 20);
            this.lCurrentVersion.Text = "Current version:";
            // 
            // lNewVersion
            // 
            this.lNewVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lNewVersion.Location = new System.Drawing.Point(3, 64);
            this.lNewVersion.Name = "lNewVersion";
            this.lNewVersion.Size = new System.Drawing.Size(237, 20);
            this.lNewVersion.Text = "New version:";
            // 
            // llMoreInfo
            // 
            this.llMoreInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.llMoreInfo.Location = new System.Drawing.Point(0, 104);
            this.llMoreInfo.Name = "llMoreInfo";
            this.llMoreInfo.Size = new System.Drawing.Size(240, 20);
            this.llMoreInfo.TabIndex = 3;
            this.llMoreInfo.Text = "Learn whats new in this update";
            this.llMoreInfo.Click += new System.EventHandler(this.llMoreInfo_Click);
            // 
            // tbUpdateText
            // 
            this.tbUpdateText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbUpdateText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbUpdateText.Location = new System.Drawing.Point(3, 3);
            this.tbUpdateText.Multiline = true;
            this.tbUpdateText.Name = "tbUpdateText";
            this.tbUpdateText.ReadOnly = true;
            this.tbUpdateText.Size = new System.Drawing.Size(234, 44);
            this.tbUpdateText.TabIndex = 4;
            // 
            // lUpdateType
            // 
            this.lUpdateType.Location = new System.Drawing.Point(3, 84);
            this.lUpdateType.Name = "lUpdateType";
            this.lUpdateType.Size = new System.Drawing.Size(78, 20);
            this.lUpdateType.Text = "Update type:";
            // 
            // lUpdateStatusValue
            // 
            this.lUpdateStatusValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lUpdateStatusValue.Location = new System.Drawing.Point(87, 84);
            this.lUpdateStatusValue.Name = "lUpdateStatusValue";
            this.lUpdateStatusValue.Size = new System.Drawing.Size(150, 20);
            this.lUpdateStatusValue.Text = "Required";
            // 
            // UpdateInformation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.lUpdateStatusValue);
            this.Controls.Add(this.lUpdateType);
            this.Controls.Add(this.tbUpdateText);
            this.Controls.Add(this.llMoreInfo);
            this.Controls.Add(this.lNewVersion);
            this.Controls.Add(this.lCurrentVersion);
            this.Menu = this.miMainMenu;
            this.MinimizeBox = false;
            this.Name = "UpdateInformation";
            this.Text = "UpdateInformation";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.MainMenu miMainMenu;
        private System.Windows.Forms.Label lCurrentVersion;
        private System.Windows.Forms.Label lNewVersion;
        private System.Windows.Forms.MenuItem miMoreOptions;
        private System.Windows.Forms.MenuItem miSkipThisVersion;
        private System.Windows.Forms.MenuItem miCancel;
        private System.Windows.Forms.MenuItem miGetUpdate;
        private System.Windows.Forms.LinkLabel llMoreInfo;
        private System.Windows.Forms.TextBox tbUpdateText;
        private System.Windows.Forms.Label lUpdateType;
        private System.Windows.Forms.Label lUpdateStatusValue;
    }
}
