/*
 * Steps through the tab pages of _oMainTabControl as wizard pages, starting at page 0 on load.
 * ShowPage keeps the current page, the selected tab and the button states in step, then calls
 * ActivatePage, the hook that derived forms override along with ValidatePage. Finish closes with
 * OK and Cancel with Cancel.
 */
using RalveLin;
using System;
using System.Windows.Forms;

namespace MOBILEEngineer
{
	/// <summary>
	/// Base of the licence wizards: each tab page of _oMainTabControl is one wizard page. Next and
	/// Finish pass only when ValidatePage accepts the current page.
	/// </summary>
	public class WizardForm : Form
	{
		protected TabControl _oMainTabControl;
		protected Panel panel1;
		protected Button _oCancelBtn;
		protected Button _oPreviousBtn;
		protected Button _oNextBtn;
		protected Button _oFinishBtn;

		private int _iCurrentPage;

		public HASPHelper HASPHelper { get; }

		public WizardForm(HASPHelper haspHelper)
		{
			HASPHelper = haspHelper;
			InitializeComponent();
		}

		protected virtual void ActivatePage(int piPageNumber)
		{
		}

		protected virtual bool ValidatePage(int piPageNumber)
		{
			return true;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			ShowPage(0);
		}

		private void ShowPage(int piPageNumber)
		{
			_iCurrentPage = piPageNumber;
			_oMainTabControl.SelectedIndex = piPageNumber;

			// With three pages, page 1 enables Previous and Next and disables Finish; a single
			// page enables only Finish.
			int iLastPage = _oMainTabControl.TabCount - 1;
			_oPreviousBtn.Enabled = piPageNumber > 0;
			_oNextBtn.Enabled = piPageNumber < iLastPage;
			_oFinishBtn.Enabled = piPageNumber == iLastPage;

			ActivatePage(piPageNumber);
		}

		private void _oNextBtn_Click(object sender, EventArgs e)
		{
			if (ValidatePage(_iCurrentPage))
			{
				ShowPage(_iCurrentPage + 1);
			}
		}

		private void _oPreviousBtn_Click(object sender, EventArgs e)
		{
			// Going back skips ValidatePage; Previous is disabled on page 0, so the index never
			// goes below 0.
			ShowPage(_iCurrentPage - 1);
		}

		private void _oFinishBtn_Click(object sender, EventArgs e)
		{
			if (ValidatePage(_iCurrentPage))
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void _oCancelBtn_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Pages change only through the buttons, so clicking a tab cannot skip a validation.
		/// </summary>
		private void _oMainTabControl_Selecting(object sender, TabControlCancelEventArgs e)
		{
			e.Cancel = e.TabPageIndex != _iCurrentPage;
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this._oMainTabControl = new System.Windows.Forms.TabControl();
			this.panel1 = new System.Windows.Forms.Panel();
			this._oCancelBtn = new System.Windows.Forms.Button();
			this._oPreviousBtn = new System.Windows.Forms.Button();
			this._oNextBtn = new System.Windows.Forms.Button();
			this._oFinishBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _oMainTabControl
			// 
			this._oMainTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this._oMainTabControl.Location = new System.Drawing.Point(0, 0);
			this._oMainTabControl.Name = "_oMainTabControl";
			this._oMainTabControl.SelectedIndex = 0;
			this._oMainTabControl.Size = new System.Drawing.Size(471, 442);
			this._oMainTabControl.TabIndex = 0;
			this._oMainTabControl.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this._oMainTabControl_Selecting);
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panel1.Location = new System.Drawing.Point(0, 405);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(471, 37);
			this.panel1.TabIndex = 1;
			// 
			// _oCancelBtn
			// 
			this._oCancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._oCancelBtn.Location = new System.Drawing.Point(151, 413);
			this._oCancelBtn.Name = "_oCancelBtn";
			this._oCancelBtn.Size = new System.Drawing.Size(75, 23);
			this._oCancelBtn.TabIndex = 2;
			this._oCancelBtn.Text = "Cancel";
			this._oCancelBtn.UseVisualStyleBackColor = true;
			this._oCancelBtn.Click += new System.EventHandler(this._oCancelBtn_Click);
			// 
			// _oPreviousBtn
			// 
			this._oPreviousBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._oPreviousBtn.Location = new System.Drawing.Point(231, 413);
			this._oPreviousBtn.Name = "_oPreviousBtn";
			this._oPreviousBtn.Size = new System.Drawing.Size(75, 23);
			this._oPreviousBtn.TabIndex = 3;
			this._oPreviousBtn.Text = "< Previous";
			this._oPreviousBtn.UseVisualStyleBackColor = true;
			this._oPreviousBtn.Click += new System.EventHandler(this._oPreviousBtn_Click);
			// 
			// _oNextBtn
			// 
			this._oNextBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._oNextBtn.Location = new System.Drawing.Point(311, 413);
			this._oNextBtn.Name = "_oNextBtn";
			this._oNextBtn.Size = new System.Drawing.Size(75, 23);
			this._oNextBtn.TabIndex = 4;
			this._oNextBtn.Text = "Next >";
			this._oNextBtn.UseVisualStyleBackColor = true;
			this._oNextBtn.Click += new System.EventHandler(this._oNextBtn_Click);
			// 
			// _oFinishBtn
			// 
			this._oFinishBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._oFinishBtn.Location = new System.Drawing.Point(391, 413);
			this._oFinishBtn.Name = "_oFinishBtn";
			this._oFinishBtn.Size = new System.Drawing.Size(75, 23);
			this._oFinishBtn.TabIndex = 5;
			this._oFinishBtn.Text = "Finish";
			this._oFinishBtn.UseVisualStyleBackColor = true;
			this._oFinishBtn.Click += new System.EventHandler(this._oFinishBtn_Click);
			// 
			// WizardForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(471, 442);
			this.Controls.Add(this._oFinishBtn);
			this.Controls.Add(this._oNextBtn);
			this.Controls.Add(this._oPreviousBtn);
			this.Controls.Add(this._oCancelBtn);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this._oMainTabControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WizardForm";
			this.Text = "MOBILE Engineer";
			this.ResumeLayout(false);

		}

		#endregion
	}
}
