using System;
using System.Drawing;
using System.Windows.Forms;

namespace FTP_Client_Pocket
{
	public class AboutDialog : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu miMain;
		private System.Windows.Forms.MenuItem miExit;
		private System.Windows.Forms.Label lCopyright;
		private System.Windows.Forms.Label lVersion;
		private System.Windows.Forms.Label lProductName;
		private System.Windows.Forms.TextBox tbDescription;
		private System.Windows.Forms.Label lProductNameValue;
		private System.Windows.Forms.Label lVersionValue;
		private System.Windows.Forms.Label lCopyrightValue;
		private System.Windows.Forms.MenuItem miUpdateCheck;
		private System.Windows.Forms.Label lLicense;
		private bool gDoUpdateCheck;

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.miMain = new System.Windows.Forms.MainMenu();
			this.miExit = new System.Windows.Forms.MenuItem();
			this.miUpdateCheck = new System.Windows.Forms.MenuItem();
			this.lCopyright = new System.Windows.Forms.Label();
			this.lVersion = new System.Windows.Forms.Label();
			this.lProductName = new System.Windows.Forms.Label();
			this.tbDescription = new System.Windows.Forms.TextBox();
			this.lProductNameValue = new System.Windows.Forms.Label();
			this.lVersionValue = new System.Windows.Forms.Label();
			this.lCopyrightValue = new System.Windows.Forms.Label();
			this.lLicense = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// miMain
			// 
			this.miMain.MenuItems.Add(this.miExit);
			this.miMain.MenuItems.Add(this.miUpdateCheck);
			this.miExit.Text = "&Exit";
			this.miExit.Click += new EventHandler(miExit_Click);
			this.miUpdateCheck.Text = "Update check";
			this.miUpdateCheck.Click += new EventHandler(miUpdateCheck_Click);
			// 
			// lCopyright
			// 
			this.lCopyright.Location = new System.Drawing.Point(3, 26);
			this.lCopyright.Name = "lCopyright";
			this.lCopyright.Size = new System.Drawing.Size(65, 18);
			this.lCopyright.Text = "Copyright:";
			// 
			// lVersion
			// 
			this.lVersion.Location = new System.Drawing.Point(3, 13);
			this.lVersion.Name = "lVersion";
			this.lVersion.Size = new System.Drawing.Size(51, 13);
			this.lVersion.Text = "Version:";
			// 
			// lProductName
			// 
			this.lProductName.Location = new System.Drawing.Point(3, 0);
			this.lProductName.Name = "lProductName";
			this.lProductName.Size = new System.Drawing.Size(89, 13);
			this.lProductName.Text = "Product Name:";
			// 
			// tbDescription
			// 
			this.tbDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.tbDescription.Location = new System.Drawing.Point(3, 94);
			this.tbDescription.Multiline = true;
			this.tbDescription.Name = "tbDescription";
			this.tbDescription.ReadOnly = true;
			this.tbDescription.Size = new System.Drawing.Size(234, 171);
			this.tbDescription.TabIndex = 6;
			// 
			// lProductNameValue
			// 
			this.lProductNameValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.lProductNameValue.Location = new System.Drawing.Point(98, 0);
			this.lProductNameValue.Name = "lProductNameValue";
			this.lProductNameValue.Size = new System.Drawing.Size(139, 26);
			this.lProductNameValue.Text = "Sample App";
			// 
			// lVersionValue
			// 
			this.lVersionValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.lVersionValue.Location = new System.Drawing.Point(60, 13);
			this.lVersionValue.Name = "lVersionValue";
			this.lVersionValue.Size = new System.Drawing.Size(177, 16);
			this.lVersionValue.Text = "1.0.0.0";
			// 
			// lCopyrightValue
			// 
			this.lCopyrightValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.lCopyrightValue.Location = new System.Drawing.Point(74, 26);
			this.lCopyrightValue.Name = "lCopyrightValue";
			this.lCopyrightValue.Size = new System.Drawing.Size(163, 16);
			this.lCopyrightValue.Text = "J. Doe";
			// 
			// lLicense
			// 
			this.lLicense.Location = new System.Drawing.Point(3, 40);
			this.lLicense.Name = "lLicense";
			this.lLicense.Size = new System.Drawing.Size(234, 51);
			this.lLicense.Text = "License:";
			// 
			// AboutDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(lLicense);
			this.Controls.Add(lCopyrightValue);
			this.Controls.Add(lVersionValue);
			this.Controls.Add(lProductNameValue);
			this.Controls.Add(tbDescription);
			this.Controls.Add(lCopyright);
			this.Controls.Add(lVersion);
			this.Controls.Add(lProductName);
			this.Menu = this.miMain;
			this.Name = "AboutDialog";
			this.Text = "About dialog";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// IsBetaRelease only affects the version text built by ExVersion.
		/// </summary>
		public AboutDialog(bool IsBetaRelease)
		{
			InitializeComponent();
			// Reset here so that only the "Update check" menu item can make the flag true.
			DoUpdateCheck = false;

			lCopyrightValue.Text = this.AssemblyCopyright;
			lProductNameValue.Text = this.AssemblyTitle;
			tbDescription.Text = this.AssemblyDescription;
			lVersionValue.Text =	
				(new SolreRen.AutomaticUpdateSystems.ExVersion
				( System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,	
				IsBetaRelease)).ToString();

			// Replaces the designer's "License:" placeholder.
			lLicense.Text = "License: Free for none commercial use ( Contact us if you want to use it in a commercial setting )";
		}

		public bool DoUpdateCheck
		{
			get
			{
				return gDoUpdateCheck;
			}
			set
			{
				gDoUpdateCheck = value;
			}
		}




		#region Assembly Attribute Accessors

		/// <summary>
		/// Only the first Title attribute is used. A missing or empty title both give null, not "".
		/// </summary>
		private string AssemblyTitle
		{
			get
			{
				// Get all Title attributes on this assembly
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
				// If there is at least one Title attribute
				if (attributes.Length > 0)
				{
					// Select the first one
					System.Reflection.AssemblyTitleAttribute titleAttribute = (System.Reflection.AssemblyTitleAttribute)attributes[0];
					// If it is not an empty string, return it
					if (titleAttribute.Title != "")
						return titleAttribute.Title;
				}

				// If there was no Title attribute, or if the Title attribute was the empty string, return null
				return null;

			}
		}

		private string AssemblyVersion
		{
			get
			{
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		private string AssemblyDescription
		{
			get
			{
				// Get all Description attributes on this assembly
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
				// If there is no Description attribute, return the empty string
				if (attributes.Length == 0)
					return "";
				// If there is a Description attribute, return its value
				return ((System.Reflection.AssemblyDescriptionAttribute)attributes[0]).Description;
			}
		}

		private string AssemblyProduct
		{
			get
			{
				// Get all Product attributes on this assembly
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
				// If there is no Product attribute, return the empty string
				if (attributes.Length == 0)
					return "";
				// If there is a Product attribute, return its value
				return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
			}
		}

		private string AssemblyCopyright
		{
			get
			{
				// Get all Copyright attributes on this assembly
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
				// If there is no Copyright attribute, return the empty string
				if (attributes.Length == 0)
					return "";
				// If there is a Copyright attribute, return its value
				return ((System.Reflection.AssemblyCopyrightAttribute)attributes[0]).Copyright;
			}
		}

		private string AssemblyCompany
		{
			get
			{
				// Get all Company attributes on this assembly
				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
				// If there is no Company attribute, return the empty string
				if (attributes.Length == 0)
					return "";
				// If there is a Company attribute, return its value
				return ((System.Reflection.AssemblyCompanyAttribute)attributes[0]).Company;
			}
		}
		#endregion

		private void miExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// The flag is set before Close so a caller reading DoUpdateCheck after the dialog returns
		/// sees true. Exit leaves it false.
		/// </summary>
		private void miUpdateCheck_Click(object sender, System.EventArgs e)
		{
			this.gDoUpdateCheck = true;
			this.Close();
		}
	}
}
