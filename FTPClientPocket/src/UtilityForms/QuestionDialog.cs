/*
 * Shows a read-only question with Yes and No buttons, plus Yes all and No all when the caller asks
 * for multiple buttons, and reports which one was pressed. Each button handler stores its answer
 * in gReturn and closes the form; the Yes and No menu items reuse the button handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FTP_Client_Pocket.UtilityForms
{
	public class QuestionDialog : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.MainMenu mainMenu1;

		private System.Windows.Forms.TextBox tbQuestion;
		private System.Windows.Forms.MenuItem miYes;
		private System.Windows.Forms.MenuItem miNo;
		private System.Windows.Forms.Button bYes;
		private System.Windows.Forms.Button bYesAll;
		private System.Windows.Forms.Button bNo;
		private System.Windows.Forms.Button bNoAll;

		/// <summary>
		/// Answer set by the last button clicked; if the form closes any other way it keeps the
		/// default value of QuestionDialogReturn.
		/// </summary>
		private QuestionDialogReturn gReturn;

		public QuestionDialog(string QuestionText, bool ShowMultipleButtons)
		{
			InitializeComponent();

			this.tbQuestion.Text = QuestionText;
		
			if(!ShowMultipleButtons)
			{
				bYesAll.Visible = false;
				bNoAll.Visible = false;
			}
		}
														  
		/// <summary>
		/// Hides Form.ShowDialog, so only calls made through a QuestionDialog reference get the
		/// answer; it blocks until Close and then returns gReturn.
		/// </summary>
		new public QuestionDialogReturn ShowDialog()
		{
			base.ShowDialog();

			return gReturn;
		}

		private void bYes_Click(object sender, System.EventArgs e)
		{
			gReturn = QuestionDialogReturn.Yes;
			Close();
		}

		private void bYesAll_Click(object sender, System.EventArgs e)
		{
			gReturn = QuestionDialogReturn.YesAll;
			Close();
		}

		private void bNo_Click(object sender, System.EventArgs e)
		{
			gReturn = QuestionDialogReturn.No;
			Close();
		}

		private void bNoAll_Click(object sender, System.EventArgs e)
		{
			gReturn = QuestionDialogReturn.NoAll;
			Close();
		}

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
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.miYes = new System.Windows.Forms.MenuItem();
			this.miNo = new System.Windows.Forms.MenuItem();
			this.tbQuestion = new System.Windows.Forms.TextBox();
			this.bYes = new System.Windows.Forms.Button();
			this.bYesAll = new System.Windows.Forms.Button();
			this.bNo = new System.Windows.Forms.Button();
			this.bNoAll = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.miYes);
			this.mainMenu1.MenuItems.Add(this.miNo);
			// 
			// miYes
			// 
			this.miYes.Text = "Yes";
			this.miYes.Click += new System.EventHandler(this.bYes_Click);
			// 
			// miNo
			// 
			this.miNo.Text = "No";
			this.miNo.Click += new System.EventHandler(this.bNo_Click);
			// 
			// tbQuestion
			// 
			this.tbQuestion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.tbQuestion.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tbQuestion.Location = new System.Drawing.Point(3, 3);
			this.tbQuestion.Multiline = true;
			this.tbQuestion.Name = "tbQuestion";
			this.tbQuestion.ReadOnly = true;
			this.tbQuestion.Size = new System.Drawing.Size(234, 58);
			this.tbQuestion.TabIndex = 0;
			this.tbQuestion.Text = "Do you want to override the file omg.zip";
			// 
			// bYes
			// 
			this.bYes.Location = new System.Drawing.Point(3, 67);
			this.bYes.Name = "bYes";
			this.bYes.Size = new System.Drawing.Size(72, 20);
			this.bYes.TabIndex = 1;
			this.bYes.Text = "&Yes";
			this.bYes.Click += new System.EventHandler(this.bYes_Click);
			// 
			// bYesAll
			// 
			this.bYesAll.Location = new System.Drawing.Point(3, 93);
			this.bYesAll.Name = "bYesAll";
			this.bYesAll.Size = new System.Drawing.Size(72, 20);
			this.bYesAll.TabIndex = 2;
			this.bYesAll.Text = "Yes &all";
			this.bYesAll.Click += new System.EventHandler(this.bYesAll_Click);
			// 
			// bNo
			// 
			this.bNo.Location = new System.Drawing.Point(81, 67);
			this.bNo.Name = "bNo";
			this.bNo.Size = new System.Drawing.Size(72, 20);
			this.bNo.TabIndex = 3;
			this.bNo.Text = "&No";
			this.bNo.Click += new System.EventHandler(this.bNo_Click);
			// 
			// bNoAll
			// 
			this.bNoAll.Location = new System.Drawing.Point(81, 93);
			this.bNoAll.Name = "bNoAll";
			this.bNoAll.Size = new System.Drawing.Size(72, 20);
			this.bNoAll.TabIndex = 4;
			this.bNoAll.Text = "N&o all";
			this.bNoAll.Click += new System.EventHandler(this.bNoAll_Click);
			// 
			// QuestionDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.ControlBox = false;
			this.Controls.Add(this.bNoAll);
			this.Controls.Add(this.bNo);
			this.Controls.Add(this.bYesAll);
			this.Controls.Add(this.bYes);
			this.Controls.Add(this.tbQuestion);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Name = "QuestionDialog";
			this.Text = "QuestionDialog";
			this.ResumeLayout(false);

		}
		#endregion
	}


}
