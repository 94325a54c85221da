/*
 * A two-page licence request wizard built on WizardForm. The browse button only fills the path
 * box. The file itself is written in ValidatePage for page 0, from the text GetC2V returns.
 */
using RalveLin;
using System;
using System.IO;
using System.Windows.Forms;

namespace MOBILEEngineer
{
	/// <summary>
	/// Two-page licence request wizard: page 0 takes the path of the .c2v file to write, and page 1
	/// confirms that it was written.
	/// </summary>
	public class userControlRequestLicense : WizardForm
	{
		private System.ComponentModel.IContainer components;

		public userControlRequestLicense(HASPHelper haspHelper)
			: base(haspHelper)
		{
			InitializeComponent();
		}

		/// <summary>
		/// Returning false keeps the wizard on page 0. A refusal of the runtime or a write failure
		/// (for example an empty path) is shown in an error box.
		/// </summary>
		protected override bool ValidatePage(int piPageNumber)
		{
			if (piPageNumber == 0)
			{
				try
				{
					// GetC2V is evaluated before WriteAllText, so if it throws, no file is
					// touched. Otherwise WriteAllText creates the file, or overwrites an existing
					// one, with that text.
					File.WriteAllText(this.textBoxC2VFilename.Text, HASPHelper.GetC2V());
				}
				catch (Exception exception)
				{
					MsgBox.Error(exception.Message);
					return false;
				}
			}

			// Page 1 and any later page pass without checks.
			return true;
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			try
			{
				var oFileDialog = new SaveFileDialog();
				oFileDialog.Filter = "C2V Files(*.c2v)|*.c2v|All files (*.*)|*.*";
				// Cancelling the dialog leaves any path already in the box unchanged. The filter
				// lists .c2v files first, then all files.
				if (oFileDialog.ShowDialog() == DialogResult.OK)
				{
					textBoxC2VFilename.Text = oFileDialog.FileName;
				}
			}
			catch (Exception exception)
			{
				MsgBox.Error(exception.Message);
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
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

		#region Component Designer generated code

		/// <summary>
		/// Besides building the two pages, this moves the base form's Finish, Next, Previous and
		/// Cancel buttons and resizes its tab control and button panel.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.button1 = new System.Windows.Forms.Button();
			this.textBoxC2VFilename = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.label3 = new System.Windows.Forms.Label();
			this._oMainTabControl.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// _oFinishBtn
			// 
			this._oFinishBtn.Location = new System.Drawing.Point(391, 413);
			// 
			// _oNextBtn
			// 
			this._oNextBtn.Location = new System.Drawing.Point(311, 413);
			// 
			// _oPreviousBtn
			// 
			this._oPreviousBtn.Location = new System.Drawing.Point(231, 413);
			// 
			// _oCancelBtn
			// 
			this._oCancelBtn.Location = new System.Drawing.Point(151, 413);
			// 
			// _oMainTabControl
			// 
			this._oMainTabControl.Controls.Add(this.tabPage1);
			this._oMainTabControl.Controls.Add(this.tabPage2);
			this._oMainTabControl.MinimumSize = new System.Drawing.Size(400, 400);
			this._oMainTabControl.Size = new System.Drawing.Size(471, 442);
			// 
			// panel1
			// 
			this.panel1.Location = new System.Drawing.Point(0, 405);
			this.panel1.Size = new System.Drawing.Size(471, 37);
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.button1);
			this.tabPage1.Controls.Add(this.textBoxC2VFilename);
			this.tabPage1.Controls.Add(this.label2);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(463, 416);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Request License Wizard";
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.Location = new System.Drawing.Point(431, 66);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(24, 23);
			this.button1.TabIndex = 7;
			this.button1.Text = "...";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// textBoxC2VFilename
			// 
			this.textBoxC2VFilename.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxC2VFilename.Location = new System.Drawing.Point(11, 68);
			this.textBoxC2VFilename.Name = "textBoxC2VFilename";
			this.textBoxC2VFilename.Size = new System.Drawing.Size(414, 20);
			this.textBoxC2VFilename.TabIndex = 6;
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label2.Location = new System.Drawing.Point(8, 145);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(447, 33);
			this.label2.TabIndex = 1;
			this.label2.Text = "The vendor answers with a license update file (.v2c), which you apply with \"Activ" +
				"ate License\".";
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(447, 49);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enter the path of the license request file (.c2v) to write, then send this file to " +
				"the MOBILE Engineer's software vendor.";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.label3);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(540, 329);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Request License Wizard";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(8, 18);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(171, 13);
			this.label3.TabIndex = 0;
			this.label3.Text = "The license request file was written.";
			// 
			// userControlRequestLicense
			// 
			this.ClientSize = new System.Drawing.Size(471, 442);
			this.Name = "userControlRequestLicense";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this._oMainTabControl.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage1.PerformLayout();
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.ResumeLayout(false);

        }
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox textBoxC2VFilename;

		#endregion
	}
}
