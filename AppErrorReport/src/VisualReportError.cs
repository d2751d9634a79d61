using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AppErrorReport
{
	/// <summary>
	/// Visual version of the error report.
	/// </summary>
	public class VisualReportError : System.Windows.Forms.Form
	{
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.TextBox tbInfo;
        private System.Windows.Forms.MenuItem miChancel;
        private System.Windows.Forms.MenuItem miShowOrSubmit;
        private System.Windows.Forms.MenuItem miSubmit;
        private System.Windows.Forms.MenuItem miShowError;
		/// <summary>
		/// These hold a single handler set through the cb properties. Invoking one that was never
		/// set throws NullReferenceException.
		/// </summary>
		private event VoidCB gOnSubmitError;
		private event VoidCB gOnShowError;
        private event ParmString gOnExtraInfo;

		SubmitError gSubmitError;

		/// <summary>
		/// Cleans up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.miChancel = new System.Windows.Forms.MenuItem();
            this.miShowOrSubmit = new System.Windows.Forms.MenuItem();
            this.miSubmit = new System.Windows.Forms.MenuItem();
            this.miShowError = new System.Windows.Forms.MenuItem();
            this.tbInfo = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.miChancel);
            this.mainMenu1.MenuItems.Add(this.miShowOrSubmit);
            // 
            // miChancel
            // 
            this.miChancel.Text = "&Cancel";
            this.miChancel.Click += new System.EventHandler(this.miChancel_Click);
            // 
            // miShowOrSubmit
            // 
            this.miShowOrSubmit.MenuItems.Add(this.miSubmit);
            this.miShowOrSubmit.MenuItems.Add(this.miShowError);
            this.miShowOrSubmit.Text = "Action";
            // 
            // miSubmit
            // 
            this.miSubmit.Text = "Submit";
            this.miSubmit.Click += new System.EventHandler(this.miSubmit_Click);
            // 
            // miShowError
            // 
            this.miShowError.Text = "Show error";
            this.miShowError.Click += new System.EventHandler(this.miShowError_Click);
            // 
            // tbInfo
            // 
            this.tbInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbInfo.Location = new System.Drawing.Point(0, 3);
            this.tbInfo.Multiline = true;
            this.tbInfo.Name = "tbInfo";
            this.tbInfo.ReadOnly = true;
            this.tbInfo.Size = new System.Drawing.Size(237, 262);
            this.tbInfo.TabIndex = 1;
            // 
            // VisualReportError
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tbInfo);
            this.Menu = this.mainMenu1;
            this.Name = "VisualReportError";
            this.Text = "VisualReportError";
            this.ResumeLayout(false);

        }

        #endregion

		/// <summary>
		/// Set a method to be called when the user submits the error.
		/// </summary>
		public VoidCB cbOnSubmitError { set { gOnSubmitError = value; } }

		/// <summary>
		/// Set a method to be called when the user presses the show error / back button.
		/// </summary>
		public VoidCB cbOnShowError { set { gOnShowError = value; } }

        /// <summary>
        /// Set a method to be called with extra information.
        /// </summary>
        public ParmString cbOnExtraInfo { set { gOnExtraInfo = value; } }

		/// <summary>
		/// Initializes component and loads default text.
		/// </summary>
		public VisualReportError(SubmitError iSB)
		{
			//Initalize the InitializeComponent...
			InitializeComponent();
            // Text is set before the callback is wired, so a completion cannot arrive before the
            // box holds its default text.
            SetDefaultText();

			gSubmitError = iSB;
			// The handler is added and never removed, so the SubmitError keeps this form reachable
			// after it closes.
			gSubmitError.cbDoneWithSubmition += new SubmitError.BoolCB(OnSubmitionCompletion);
		}
		
		
		/// <summary>
		/// Sets the default text
		/// </summary>
		private void SetDefaultText()
		{
			tbInfo.Text = "The application has encountered a critical error, and need to close. Its recommended that you submit a crash report so product can be improved.";
			tbInfo.Text += "\r\nIf you submit this crash report, any information collected will be kept strictly confidential, it will NEVER be sold,traded or given away. The only information transmitted is from this application, and only the data related to the crash.";

			//So we can see the first part of the text.
			tbInfo.Select(0, 0);	
		}

		/// <summary>
		/// Called when the submit error tells us its done.
		/// </summary>
		/// <param name="Succesfull"></param>
		private void OnSubmitionCompletion(bool Succesfull)
		{
			// The callback may run on a worker thread. Invoke runs the UI work on the form's
			// thread and blocks until it is done.
			if (!Succesfull)
			{
				VoidCB d = new VoidCB(SubmitionFailure);

				//Give focus to UI thread.
                this.Invoke(d);
				return;
			}
			else
			{
				VoidCB d = new VoidCB(SubmitionSuccefull);

                //Give focus to UI thread.
                this.Invoke(d);
			}

		}
		
		/// <summary>
		/// Method that is called if there was a error submitting the report.
		/// </summary>
		private void SubmitionFailure()
		{
			MessageBox.Show("There was a error trying to submit the error reports, you can try again if you want or close the application now. If you choose to close the application the error will be submited at a later point", "Crash report summiting error");
			// Re-enables the menu item that miSubmit_Click turned off, so the user can retry.
			miSubmit.Enabled = true;
		}

		/// <summary>
		/// Called when the submition is done.
		/// </summary>
		private void SubmitionSuccefull()
		{
			string Title;
			string Text;
			// UpdateURL is only opened for the two update kinds. Any other value just thanks the
			// user.
			switch (gSubmitError.UpdateType)
			{
				case Constants.eReturnUpdateType.InformationUpdate:
					Title = "Crash report submitted";
					Text = "Thank you for taking the time to submit this crash report, this will help improve the product.\r\n\r\nThere is information on your spesfic problem do you want to read it?";

					if (MessageBox.Show(Text, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
						StartURL(gSubmitError.UpdateURL);

					break;
				case Constants.eReturnUpdateType.ApplicationUpdate:
					Title = "Crash report submitted";
					Text = "Thank you for taking the time to submit this crash report, this will help improve the product.\r\n\r\nThere is a update to program, do you want to learn more or download it?";

					if (MessageBox.Show(Text, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
						StartURL(gSubmitError.UpdateURL);

					break;
				default:
					MessageBox.Show("Thank you for taking the time to submit this crash report, this will help improve the product.", "Crash report submitted");
					break;
			}

		}

		/// <summary>
		/// Starts a URL
		/// </summary>
		/// <param name="URL">URL to start</param>
		private void StartURL(string URL)
		{
			try
			{
				System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo();
				si.UseShellExecute = true;
				// The browser is started by name with the URL as its argument. If this fails, the
				// user is shown the URL to open by hand.
				si.FileName = "iexplore";
				si.Arguments = URL;
				System.Diagnostics.Process.Start(si);
			}
			catch
			{
				MessageBox.Show("For some reason starting the web browser failed, you have to open the link manually: " + URL, "Failed to start web browser");
			}
		}

        private void miChancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void miSubmit_Click(object sender, System.EventArgs e)
        {
            // Disabled before the callback runs, so a second tap cannot start a second submission.
            // Only SubmitionFailure turns it back on.
            miSubmit.Enabled = false;

            // Throws if cbOnSubmitError was never set.
            gOnSubmitError();
        }

        private void miShowError_Click(object sender, System.EventArgs e)
        {
            // Throws if cbOnShowError was never set.
            gOnShowError();
        }

		#region Delegates

		/// <summary>
		/// Void method that takes no parameters.
		/// </summary>
		public delegate void VoidCB();
        /// <summary>
        /// Void method that takes a string.
        /// </summary>
        /// <param name="ExtraInfo"></param>
        public delegate void ParmString(string ExtraInfo);
		#endregion

    }
}
