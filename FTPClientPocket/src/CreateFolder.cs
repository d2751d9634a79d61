/*
 * A dialog that asks for a new folder name and reports whether the user confirmed a usable one. Ok
 * runs TryToCreateFolder, which checks the trimmed text, shows a message and keeps the dialog open
 * on failure, or sets the success flag and closes. Cancel closes without setting the flag. The
 * caller reads FolderName and SuccefullOperation after the dialog closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SolreRen.UtilityClasses;
using System.IO;

namespace FTP_Client_Pocket
{
    public class CreateFolder : Form
    {
        /// <summary>
        /// Set to true only by TryToCreateFolder after both checks pass; stays false on Cancel.
        /// </summary>
        private bool gSuccefullOperation;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu miMainMenu;
        private System.Windows.Forms.MenuItem miCancel;
        private System.Windows.Forms.MenuItem miOk;
        private System.Windows.Forms.TextBox tbFolderName;

        public CreateFolder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the text as typed, not trimmed; trimming applies only to the checks. The setter
        /// can prefill the box, whose default is "New Folder".
        /// </summary>
        public string FolderName
        {
            get
            {
                return tbFolderName.Text;
            }
            set
            {
                tbFolderName.Text = value;
            }
        }

        public bool SuccefullOperation
        {
            get
            {
                return gSuccefullOperation;
            }
        }

        private void miCancel_Click(object sender, EventArgs e)
        {
            Close();
        }


        private void miOk_Click(object sender, EventArgs e)
        {
           TryToCreateFolder();
        }

        /// <summary>
        /// Compares each character with the platform's invalid path characters and returns true on
        /// the first match; an empty string returns false.
        /// </summary>
        private bool IsFolderStringBad(string TheString)
        {
            char[] m_InActiveChars = Path.GetInvalidPathChars();
            foreach (char Cur in TheString)
            {
                for (int s = 0; s < m_InActiveChars.Length; s++)
                {
                    if (Cur == m_InActiveChars[s]) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each invalid character is prefixed with a space, so characters a and b give " a b".
        /// </summary>
        private string GetBadFolderCharString()
        {
            string m_Out = "";
            char[] m_InActiveChars = Path.GetInvalidPathChars();
            for (int i = 0; i < m_InActiveChars.Length; i++)
            {
                m_Out = m_Out + " " + m_InActiveChars[i].ToString();
            }
            return m_Out;
        }
        /// <summary>
        /// Empty text is checked before bad characters, so whitespace-only input reports "No text".
        /// </summary>
        private void TryToCreateFolder()
        {
            String m_folderName = tbFolderName.Text.Trim();
            if (m_folderName.Length == 0)
            {
                MessageBox.Show("You entered no text, the folder needs to have a name", "No text");
                return;
            }
            if (IsFolderStringBad(m_folderName))
            {
                MessageBox.Show("The folder name cannot contain the following chars:" + GetBadFolderCharString(), "Bad characters");
                return;
            }
            
            // Set before Close so the caller sees it once the dialog returns.
            gSuccefullOperation = true;
            Close();
        }

        /// <summary>
        /// Cleans up all resources used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.miMainMenu = new System.Windows.Forms.MainMenu();
            this.miCancel = new System.Windows.Forms.MenuItem();
            this.miOk = new System.Windows.Forms.MenuItem();
            this.tbFolderName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();

            this.miMainMenu.MenuItems.Add(this.miCancel);
            this.miMainMenu.MenuItems.Add(this.miOk);

            this.miCancel.Text = "&Cancel";
            this.miCancel.Click += new System.EventHandler(this.miCancel_Click);

            this.miOk.Text = "&Ok";
            this.miOk.Click += new System.EventHandler(this.miOk_Click);

            this.tbFolderName.Location = new System.Drawing.Point(3, 3);
            this.tbFolderName.Name = "tbFolderName";
            this.tbFolderName.Size = new System.Drawing.Size(234, 21);
            this.tbFolderName.TabIndex = 1;
            this.tbFolderName.Text = "New Folder";

            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.tbFolderName);
            this.Menu = this.miMainMenu;
            this.Name = "CreateFolder";
            this.Text = "Create Folder";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
