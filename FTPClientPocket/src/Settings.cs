/*
 * Edits three stored settings in a modal dialog: automatic buffer sizing, crash reports, and a UI
 * text scale chosen on a 0 to 5 track bar. The constructor loads the controls from
 * FTPSitesManager.Settings. Only the Save soft key writes them back and raises SomethingChanged,
 * which the caller checks before it saves the file; the other key just closes. The scale is stored
 * as a factor from 1.0 to 1.5 and turned back into a bar step when the dialog opens.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FTP_Client_Pocket
{
    public class Settings : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private Label lUIScaling;
        private TrackBar tbScalingText;
        private CheckBox cbAutomaticBufferSize;
        private MenuItem miCloseSave;
        private MenuItem miCloseNoSave;
        private Label lTextSize;
        private CheckBox cbSendCrashReports;
        /// <summary>
        /// Stays false when the dialog is closed through the no-save key.
        /// </summary>
        private bool gSomethingChanged = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The bar runs from 0 up to Maximum 5. With the control box off, the dialog can only be
        /// left through the two soft keys.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.miCloseSave = new System.Windows.Forms.MenuItem();
            this.miCloseNoSave = new System.Windows.Forms.MenuItem();
            this.lUIScaling = new System.Windows.Forms.Label();
            this.tbScalingText = new System.Windows.Forms.TrackBar();
            this.cbAutomaticBufferSize = new System.Windows.Forms.CheckBox();
            this.lTextSize = new System.Windows.Forms.Label();
            this.cbSendCrashReports = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.miCloseSave);
            this.mainMenu1.MenuItems.Add(this.miCloseNoSave);
            // 
            // miCloseSave
            // 
            this.miCloseSave.Text = "Save";
            this.miCloseSave.Click += new System.EventHandler(this.miCloseSave_Click);
            // 
            // miCloseNoSave
            // 
            this.miCloseNoSave.Text = "DONT save";
            this.miCloseNoSave.Click += new System.EventHandler(this.miCloseNoSave_Click);
            // 
            // lUIScaling
            // 
            this.lUIScaling.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lUIScaling.Location = new System.Drawing.Point(0, 0);
            this.lUIScaling.Name = "lUIScaling";
            this.lUIScaling.Size = new System.Drawing.Size(240, 29);
            this.lUIScaling.Text = "Scaling the UI text ( Will take effect after restart )";
            // 
            // tbScalingText
            // 
            this.tbScalingText.Location = new System.Drawing.Point(0, 32);
            this.tbScalingText.Maximum = 5;
            this.tbScalingText.Name = "tbScalingText";
            this.tbScalingText.Size = new System.Drawing.Size(100, 31);
            this.tbScalingText.TabIndex = 1;
            this.tbScalingText.ValueChanged += new System.EventHandler(this.tbScalingText_ValueChanged);
            // 
            // cbAutomaticBufferSize
            // 
            this.cbAutomaticBufferSize.Location = new System.Drawing.Point(0, 89);
            this.cbAutomaticBufferSize.Name = "cbAutomaticBufferSize";
            this.cbAutomaticBufferSize.Size = new System.Drawing.Size(234, 20);
            this.cbAutomaticBufferSize.TabIndex = 2;
            this.cbAutomaticBufferSize.Text = "Automatic buffer size change";
            // 
            // lTextSize
            // 
            this.lTextSize.Location = new System.Drawing.Point(0, 66);
            this.lTextSize.Name = "lTextSize";
            this.lTextSize.Size = new System.Drawing.Size(234, 20);
            this.lTextSize.Text = "Text size: normal";
            // 
            // cbSendCrashReports
            // 
            this.cbSendCrashReports.Location = new System.Drawing.Point(0, 108);
            this.cbSendCrashReports.Name = "cbAutomaticlySendCrashReports";
            this.cbSendCrashReports.Size = new System.Drawing.Size(240, 20);
            this.cbSendCrashReports.TabIndex = 4;
            this.cbSendCrashReports.Text = "Send crash reports";
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.cbSendCrashReports);
            this.Controls.Add(this.lTextSize);
            this.Controls.Add(this.cbAutomaticBufferSize);
            this.Controls.Add(this.tbScalingText);
            this.Controls.Add(this.lUIScaling);
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.Text = "Settings";
            this.ResumeLayout(false);

        }

        public Settings()
        {
            InitializeComponent();

            // The dialog shows the stored values; the controls themselves keep no state of their
            // own.
            cbAutomaticBufferSize.Checked = FTPSitesManager.Settings.AutoBufferSize;
            cbSendCrashReports.Checked = FTPSitesManager.Settings.SendCrashReports;

            // Reads the track bar step back from the stored scale by taking the first digit after
            // the decimal point, e.g. 1.3 gives "3"; any parse failure leaves the bar at 0.
            if (FTPSitesManager.Settings.UIScale != 1f)
            {
                string ScaleText = FTPSitesManager.Settings.UIScale.ToString();
                try
                {
                    tbScalingText.Value = Int32.Parse(ScaleText.Substring(2, 1));
                }
                catch
                { }
            }

            // Brings the label in line with the restored step.
            SetTextSizeText();
        }

        public bool SomethingChanged
        {
            get { return (gSomethingChanged); }
        }

        private void miCloseSave_Click(object sender, EventArgs e)
        {
            // Set on save only, so callers can tell whether settings need to be applied or stored.
            gSomethingChanged = true;
            FTPSitesManager.Settings.AutoBufferSize = cbAutomaticBufferSize.Checked;
            FTPSitesManager.Settings.SendCrashReports = cbSendCrashReports.Checked;
            // Each track bar step adds ten percent: step 3 stores 1.3, step 0 stores 1.0, step 5
            // stores 1.5.
            FTPSitesManager.Settings.UIScale = tbScalingText.Value / 10f + 1;

            // Values are written to the shared settings only; the caller saves the file.
            Close();
        }

        private void miCloseNoSave_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void tbScalingText_ValueChanged(object sender, EventArgs e)
        {
            SetTextSizeText();
        }

        private void SetTextSizeText()
        {
            // Step 0 has no increase to show.
            if (tbScalingText.Value == 0)
            {
                lTextSize.Text = "Text size: Normal";
                return;
            }

            // The step is shown as tens of percent, e.g. 2 reads "20% increase".
            lTextSize.Text = "Text size: " + tbScalingText.Value + "0% increase";
        }
    }
}
