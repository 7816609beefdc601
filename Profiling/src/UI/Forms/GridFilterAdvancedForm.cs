/*
 * Shows a modal dialog for editing the text of a grid filter's WhereClause option.
 * EditAdvancedFilter finds that option, fills the multi-line box from its current value, and
 * writes the trimmed text back only when the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Framework.GridFilters;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Edits the "WhereClause" option of an advanced grid filter (SQL, code or GC).
	/// </summary>
	public class GridFilterAdvancedForm : System.Windows.Forms.Form
	{
		private Label clauseLabel;
		private TextBox clauseText;
		private Divider divider;
		private Button okButton;
		private Button cancelButton;

		protected GridFilterAdvancedForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.clauseLabel = new System.Windows.Forms.Label();
			this.clauseText = new System.Windows.Forms.TextBox();
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// clauseLabel
			// 
			this.clauseLabel.Location = new System.Drawing.Point(8, 8);
			this.clauseLabel.Name = "clauseLabel";
			this.clauseLabel.Size = new System.Drawing.Size(376, 16);
			this.clauseLabel.Text = "SQL WHERE clause (columns as Trace.<Column>):";
			// 
			// clauseText
			// 
			this.clauseText.AcceptsReturn = true;
			this.clauseText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.clauseText.Location = new System.Drawing.Point(8, 28);
			this.clauseText.Multiline = true;
			this.clauseText.Name = "clauseText";
			this.clauseText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.clauseText.Size = new System.Drawing.Size(376, 100);
			this.clauseText.TabIndex = 0;
			// 
			// divider
			// 
			this.divider.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.divider.Location = new System.Drawing.Point(0, 136);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(392, 3);
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(232, 144);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(72, 24);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "&OK";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(312, 144);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "&Cancel";
			// 
			// GridFilterAdvancedForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(392, 176);
			this.Controls.Add(this.clauseLabel);
			this.Controls.Add(this.clauseText);
			this.Controls.Add(this.divider);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Icon = PlaceholderArt.CreateIcon();
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(320, 160);
			this.Name = "GridFilterAdvancedForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Advanced Filter";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// On OK the trimmed text is written through the filter's "WhereClause" option, which
		/// raises the filter's StateChanged; Cancel leaves the filter as it was.
		/// </summary>
		public static void EditAdvancedFilter(IWin32Window owner, GridFilter filter)
		{
			GridFilterOption whereOption = null;
			foreach (GridFilterOption option in filter.GetOptions())
			{
				if (option.Name == "WhereClause")
				{
					whereOption = option;
					break;
				}
			}

			// A filter without a WhereClause option gets no dialog at all.
			if (whereOption == null)
				return;

			using (GridFilterAdvancedForm form = new GridFilterAdvancedForm())
			{
				form.Text = filter.GetDescription();
				// Convert.ToString turns a null option value into an empty string, so the box then
				// starts blank.
				form.clauseText.Text = Convert.ToString(whereOption.OptionValue);
				if (form.ShowDialog(owner) == DialogResult.OK)
					whereOption.SetValue(filter, form.clauseText.Text.Trim());
			}
		}
	}
}
