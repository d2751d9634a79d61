/*
 * Lets the user browse, add, edit and remove the FTP sites held in the shared
 * FTPSitesManager.List, using a list box of site names above a panel of text boxes. The list box
 * and FTPSitesManager.List are kept in the same order, so the one index gSiteIndex addresses both.
 * Selecting a name copies that site into the text boxes and switches to Edit, while New or a
 * cleared selection switches to New. Save then either appends a site or overwrites the selected
 * one, but only after FTPSitesManager.IsValidFTPSite accepts it. ListChanges tells the caller
 * afterwards whether the list was touched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using SolreRen.UtilityClasses;


namespace FTP_Client_Pocket
{
	public class SiteManager : System.Windows.Forms.Form
	{
		/// <summary>
		/// Decides what Save does: New appends a site built from the text boxes, Edit overwrites
		/// the entry at gSiteIndex, and None makes Save return at once.
		/// </summary>
		enum eCurrentStatus
		{
			None,
			Edit,
			New
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu miMainMenu;
		private System.Windows.Forms.Panel pSiteEdit;
		private System.Windows.Forms.TextBox tbSiteName;
		private System.Windows.Forms.Label lSiteName;
		private System.Windows.Forms.TextBox tbAddress;
		private System.Windows.Forms.Label lAddress;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.Label lPassword;
		private System.Windows.Forms.TextBox tbUserName;
		private System.Windows.Forms.Label lUserName;
		private System.Windows.Forms.TextBox tbPort;
		private System.Windows.Forms.Label lPort;
		private System.Windows.Forms.ListBox lbSites;
		private System.Windows.Forms.MenuItem miExit;
		private System.Windows.Forms.Button bSave;
		private System.Windows.Forms.Button bNew;
		private System.Windows.Forms.CheckBox cbAnonymousLogin;
		private System.Windows.Forms.Button bRemove;
		private System.Windows.Forms.Button bStats;

		private eCurrentStatus	gCurrentStatus;
		/// <summary>
		/// Index of the selected site in both lbSites and FTPSitesManager.List, or -1 when none is
		/// selected; the Edit branch of Save and the Stats button read it.
		/// </summary>
		private int				gSiteIndex;
		/// <summary>
		/// Set by a successful Save, by New, and by Remove before its confirmation is answered;
		/// exposed through ListChanges.
		/// </summary>
		private bool			gListHasChanged;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
			this.miMainMenu = new System.Windows.Forms.MainMenu();
			this.miExit = new System.Windows.Forms.MenuItem();
			this.pSiteEdit = new System.Windows.Forms.Panel();
			this.cbAnonymousLogin = new System.Windows.Forms.CheckBox();
			this.tbPort = new System.Windows.Forms.TextBox();
			this.lPort = new System.Windows.Forms.Label();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.lPassword = new System.Windows.Forms.Label();
			this.lUserName = new System.Windows.Forms.Label();
			this.tbUserName = new System.Windows.Forms.TextBox();
			this.tbAddress = new System.Windows.Forms.TextBox();
			this.lAddress = new System.Windows.Forms.Label();
			this.tbSiteName = new System.Windows.Forms.TextBox();
			this.lSiteName = new System.Windows.Forms.Label();
			this.lbSites = new System.Windows.Forms.ListBox();
			this.bSave = new System.Windows.Forms.Button();
			this.bNew = new System.Windows.Forms.Button();
			this.bRemove = new System.Windows.Forms.Button();
			this.bStats = new System.Windows.Forms.Button();
			this.pSiteEdit.SuspendLayout();
			this.SuspendLayout();
			// 
			// miMainMenu
			// 
			this.miMainMenu.MenuItems.Add(this.miExit);
			// 
			// miExit
			// 
			this.miExit.Text = "Exit";
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			// 
			// pSiteEdit
			// 
			this.pSiteEdit.Controls.Add(this.cbAnonymousLogin);
			this.pSiteEdit.Controls.Add(this.tbPort);
			this.pSiteEdit.Controls.Add(this.lPort);
			this.pSiteEdit.Controls.Add(this.tbPassword);
			this.pSiteEdit.Controls.Add(this.lPassword);
			this.pSiteEdit.Controls.Add(this.lUserName);
			this.pSiteEdit.Controls.Add(this.tbUserName);
			this.pSiteEdit.Controls.Add(this.tbAddress);
			this.pSiteEdit.Controls.Add(this.lAddress);
			this.pSiteEdit.Controls.Add(this.tbSiteName);
			this.pSiteEdit.Controls.Add(this.lSiteName);
			this.pSiteEdit.Location = new System.Drawing.Point(3, 3);
			this.pSiteEdit.Name = "pSiteEdit";
			this.pSiteEdit.Size = new System.Drawing.Size(203, 153);
			// 
			// cbAnonymousLogin
			// 
			this.cbAnonymousLogin.Location = new System.Drawing.Point(3, 130);
			this.cbAnonymousLogin.Name = "cbAnonymousLogin";
			this.cbAnonymousLogin.Size = new System.Drawing.Size(193, 20);
			this.cbAnonymousLogin.TabIndex = 6;
			this.cbAnonymousLogin.Text = "Anonymous login";
			this.cbAnonymousLogin.CheckStateChanged += new System.EventHandler(this.cbAnonymousLogin_CheckStateChanged);
			// 
			// tbPort
			// 
			this.tbPort.Location = new System.Drawing.Point(74, 58);
			this.tbPort.Name = "tbPort";
			this.tbPort.Size = new System.Drawing.Size(122, 21);
			this.tbPort.TabIndex = 3;
			this.tbPort.Text = "21";
			// 
			// lPort
			// 
			this.lPort.Location = new System.Drawing.Point(3, 59);
			this.lPort.Name = "lPort";
			this.lPort.Size = new System.Drawing.Size(65, 20);
			this.lPort.Text = "Port:";
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point(74, 106);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.Size = new System.Drawing.Size(122, 21);
			this.tbPassword.TabIndex = 5;
			// 
			// lPassword
			// 
			this.lPassword.Location = new System.Drawing.Point(3, 107);
			this.lPassword.Name = "lPassword";
			this.lPassword.Size = new System.Drawing.Size(65, 20);
			this.lPassword.Text = "Password:";
			// 
			// lUserName
			// 
			this.lUserName.Location = new System.Drawing.Point(3, 87);
			this.lUserName.Name = "lUserName";
			this.lUserName.Size = new System.Drawing.Size(65, 20);
			this.lUserName.Text = "Username:";
			// 
			// tbUserName
			// 
			this.tbUserName.Location = new System.Drawing.Point(74, 86);
			this.tbUserName.Name = "tbUserName";
			this.tbUserName.Size = new System.Drawing.Size(122, 21);
			this.tbUserName.TabIndex = 4;
			// 
			// tbAddress
			// 
			this.tbAddress.Location = new System.Drawing.Point(74, 38);
			this.tbAddress.Name = "tbAddress";
			this.tbAddress.Size = new System.Drawing.Size(122, 21);
			this.tbAddress.TabIndex = 2;
			// 
			// lAddress
			// 
			this.lAddress.Location = new System.Drawing.Point(3, 39);
			this.lAddress.Name = "lAddress";
			this.lAddress.Size = new System.Drawing.Size(65, 20);
			this.lAddress.Text = "Address:";
			// 
			// tbSiteName
			// 
			this.tbSiteName.Location = new System.Drawing.Point(74, 11);
			this.tbSiteName.Name = "tbSiteName";
			this.tbSiteName.Size = new System.Drawing.Size(122, 21);
			this.tbSiteName.TabIndex = 1;
			// 
			// lSiteName
			// 
			this.lSiteName.Location = new System.Drawing.Point(3, 12);
			this.lSiteName.Name = "lSiteName";
			this.lSiteName.Size = new System.Drawing.Size(65, 20);
			this.lSiteName.Text = "Site name:";
			// 
			// lbSites
			// 
			this.lbSites.Location = new System.Drawing.Point(3, 190);
			this.lbSites.Name = "lbSites";
			this.lbSites.Size = new System.Drawing.Size(196, 72);
			this.lbSites.TabIndex = 1;
			this.lbSites.SelectedIndexChanged += new System.EventHandler(this.lbSites_SelectedIndexChanged);
			// 
			// bSave
			// 
			this.bSave.Location = new System.Drawing.Point(3, 162);
			this.bSave.Name = "bSave";
			this.bSave.Size = new System.Drawing.Size(37, 22);
			this.bSave.TabIndex = 3;
			this.bSave.Text = "&Save";
			this.bSave.Click += new System.EventHandler(this.bSave_Click);
			// 
			// bNew
			// 
			this.bNew.Location = new System.Drawing.Point(46, 162);
			this.bNew.Name = "bNew";
			this.bNew.Size = new System.Drawing.Size(44, 22);
			this.bNew.TabIndex = 4;
			this.bNew.Text = "&New";
			this.bNew.Click += new System.EventHandler(this.bNew_Click);
			// 
			// bRemove
			// 
			this.bRemove.Location = new System.Drawing.Point(96, 162);
			this.bRemove.Name = "bRemove";
			this.bRemove.Size = new System.Drawing.Size(62, 22);
			this.bRemove.TabIndex = 6;
			this.bRemove.Text = "&Remove";
			this.bRemove.Click += new System.EventHandler(this.bRemove_Click);
			// 
			// bStats
			// 
			this.bStats.Location = new System.Drawing.Point(162, 162);
			this.bStats.Name = "bStats";
			this.bStats.Size = new System.Drawing.Size(37, 22);
			this.bStats.TabIndex = 8;
			this.bStats.Text = "S&tats";
			this.bStats.Click += new System.EventHandler(this.bStats_Click);
			// 
			// SiteManager
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.ControlBox = false;
			this.Controls.Add(this.bStats);
			this.Controls.Add(this.bRemove);
			this.Controls.Add(this.bNew);
			this.Controls.Add(this.bSave);
			this.Controls.Add(this.lbSites);
			this.Controls.Add(this.pSiteEdit);
			this.Menu = this.miMainMenu;
			this.Name = "SiteManager";
			this.Text = "Site Manager";
			this.TopMost = true;
			this.pSiteEdit.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		public SiteManager()
		{
			InitializeComponent();

			// Starting in New with no index means a Save before any selection adds a site instead
			// of editing one.
			gCurrentStatus = eCurrentStatus.New;
			gSiteIndex = -1;
			ParseStationList();
		}

		public bool ListChanges
		{
			get
			{
				return gListHasChanged;
			}
		}


		//---------------------------------------------------------------------
		private void ParseStationList()
		{
			// Rebuilds every name from FTPSitesManager.List in list order, which keeps item i of
			// the list box the name of List[i].
			lbSites.SuspendLayout();
			lbSites.Items.Clear();
			foreach(FTPSitesManager.stFTPSite Site in FTPSitesManager.List)
			{
				lbSites.Items.Add(Site.Name);
			}
			lbSites.ResumeLayout();
		}

		//---------------------------------------------------------------------
		private void lbSites_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			gSiteIndex = lbSites.SelectedIndex;

			// A cleared selection leaves the text boxes as they were; with no site to edit, Save
			// adds a new one.
			if(gSiteIndex == -1)
			{
				gCurrentStatus = eCurrentStatus.New;
				return;
			}

			tbSiteName.Text	= FTPSitesManager.List[gSiteIndex].Name;
			tbPassword.Text = FTPSitesManager.List[gSiteIndex].Password;
			tbPort.Text		= FTPSitesManager.List[gSiteIndex].Port.ToString();
			tbAddress.Text	= FTPSitesManager.List[gSiteIndex].RemoteAddress;
			tbUserName.Text = FTPSitesManager.List[gSiteIndex].UserName;
			gCurrentStatus = eCurrentStatus.Edit;
		}


		//---------------------------------------------------------------------
		private void miExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		//---------------------------------------------------------------------
		private void bSave_Click(object sender, System.EventArgs e)
		{
			if((gCurrentStatus == eCurrentStatus.None)) return;
			if(gCurrentStatus == eCurrentStatus.New)
			{
				FTPSitesManager.stFTPSite NewSite = new FTPSitesManager.stFTPSite();
				NewSite.UserName = tbUserName.Text;
				NewSite.Password = tbPassword.Text;
				NewSite.RemoteAddress = tbAddress.Text;
				// The port box text is parsed with 21 passed as the second argument, the same
				// value ClearTextBoxes writes into that box.
				NewSite.Port = UtilFunctions.GetIntFromString(tbPort.Text, 21);
				NewSite.Name = tbSiteName.Text;
				// NewSite goes by ref, so whatever IsValidFTPSite writes into it is what gets
				// stored; on rejection a message has been shown and the text boxes keep the input
				// for correction.
				if(IsValidStation(ref NewSite))
				{
					lbSites.Items.Add(NewSite.Name);
					FTPSitesManager.List.Add(NewSite);
				}
				else
					return;
			}
			else
			{
				FTPSitesManager.stFTPSite NewSite = FTPSitesManager.List[gSiteIndex];
				NewSite.UserName		= tbUserName.Text;
				NewSite.Password		= tbPassword.Text;
				NewSite.RemoteAddress	= tbAddress.Text;
				NewSite.Port			= UtilFunctions.GetIntFromString(tbPort.Text, 21);
				NewSite.Name			= tbSiteName.Text;
				if(IsValidStation(ref NewSite))
				{
					// NewSite starts as a copy of the old entry, so fields not set above, such as
					// the transfer counters, keep their values.
					lbSites.Items[gSiteIndex] = NewSite.Name;
					FTPSitesManager.List[gSiteIndex] = NewSite;
				}
				else return;
			}
			// The status is left as it was: after adding, another Save adds again; after editing,
			// gSiteIndex still points at the same entry, so another Save overwrites it.
			gListHasChanged = true;
			ClearTextBoxes();
		}

		//---------------------------------------------------------------------
		private bool IsValidStation(ref FTPSitesManager.stFTPSite NewSite)
		{
			// Maps each status to one message box; only Good returns true, and any status not
			// listed falls to the generic message.
			switch(FTPSitesManager.IsValidFTPSite(ref NewSite))
			{
				case FTPSitesManager.eFTPStationStatus.Good:
					return true;
				case FTPSitesManager.eFTPStationStatus.WrongAddress:
					MessageBox.Show("The remote address you have entered is incorrect", "FTP site information error:");
					return false;
				case FTPSitesManager.eFTPStationStatus.WrongPort:
					MessageBox.Show("The remote server port information is incorrect", "FTP site information error:");
					return false;
				case FTPSitesManager.eFTPStationStatus.WrongUserName:
					MessageBox.Show("The remote server username information is incorrect", "FTP site information error:");
					return false;
				default:
					MessageBox.Show("There is a unknown problem with the information you have entered", "FTP site information error:");
					return false;
			}
		}

		//---------------------------------------------------------------------
		private void bNew_Click(object sender, System.EventArgs e)
		{
			gCurrentStatus = eCurrentStatus.New;
			gListHasChanged = true;
			gSiteIndex = -1;
			ClearTextBoxes();
		}

		//---------------------------------------------------------------------
		private void ClearTextBoxes()
		{
			tbSiteName.Text = "";
			tbPassword.Text = "";
			tbPort.Text = "21";
			tbAddress.Text = "";
			tbUserName.Text = "";
		}

		//---------------------------------------------------------------------
		private void cbAnonymousLogin_CheckStateChanged(object sender, System.EventArgs e)
		{
			// Fills in anonymous credentials and unchecks the box at once, so it acts like a
			// button; unchecking raises this event once more, which writes the same text again,
			// and since the state then no longer changes no further event follows.
			tbUserName.Text = "anonymous";
			tbPassword.Text = "anonymous@anonymous.com";
			this.cbAnonymousLogin.Checked=false;
		}

		//---------------------------------------------------------------------
		private void bRemove_Click(object sender, System.EventArgs e)
		{
			if(lbSites.SelectedIndex == -1) return;
			int		SelectedItemIndex;

			// The flag is raised before the confirmation, so it stays set even if the user answers
			// No.
			gListHasChanged = true;

			SelectedItemIndex = lbSites.SelectedIndex;

			// The name is read from FTPSitesManager.List with the list box index, relying on both
			// being in the same order.
			string SelectedSiteName = FTPSitesManager.List[SelectedItemIndex].Name;
			if( MessageBox.Show("Remove the " + SelectedSiteName + " site? ",
					            "Do you really want to remove this site?",
						        System.Windows.Forms.MessageBoxButtons.YesNo,
							    System.Windows.Forms.MessageBoxIcon.Asterisk,
								System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
			{
				FTPSitesManager.List.RemoveAt(SelectedItemIndex);
				lbSites.Items.RemoveAt(SelectedItemIndex);
				// Rebuilding after either answer reloads the box from FTPSitesManager.List, so it
				// matches the list whatever the choice.
				ParseStationList();
			}
			else ParseStationList();
		}

		//---------------------------------------------------------------------
		private void bStats_Click(object sender, System.EventArgs e)
		{
			// Does nothing when no site is selected, as after New.
			if(gSiteIndex == -1) return;
			string RecivedData	= UtilFunctions.GetSizeString(FTPSitesManager.List[gSiteIndex].DataRecived);
			string SentData		= UtilFunctions.GetSizeString(FTPSitesManager.List[gSiteIndex].DataSent);
			string Title		= "Data transferred on " +  FTPSitesManager.List[gSiteIndex].Name + " site";
			string Data			= "Data received: " + RecivedData + "\n";
			Data += "Data sent: " + SentData + "\n";			
			MessageBox.Show(Data, Title);
		}
	}
}
