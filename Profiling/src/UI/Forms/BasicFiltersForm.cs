/*
 * A modal dialog edits the SQL grid's basic filter settings through the caller's ref arguments.
 * ViewFilters copies those values into the controls, shows the form, and copies the controls back
 * only when the user closes it with OK. The duration box is enabled only while its check box is
 * ticked, and the CheckedChanged handler keeps the two in step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Edits the SQL grid's basic filters: substring, minimum duration (-1 = none), nested SQL only
	/// and errors only, and whether they apply at all.
	/// </summary>
	public class BasicFiltersForm : System.Windows.Forms.Form
	{
		private CheckBox applyCheck;
		private Label substringLabel;
		private TextBox substringText;
		private CheckBox durationCheck;
		private NumericUpDown durationNumeric;
		private CheckBox nestedCheck;
		private CheckBox errorsCheck;
		private Divider divider;
		private Button okButton;
		private Button cancelButton;

		protected BasicFiltersForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.applyCheck = new System.Windows.Forms.CheckBox();
			this.substringLabel = new System.Windows.Forms.Label();
			this.substringText = new System.Windows.Forms.TextBox();
			this.durationCheck = new System.Windows.Forms.CheckBox();
			this.durationNumeric = new System.Windows.Forms.NumericUpDown();
			this.nestedCheck = new System.Windows.Forms.CheckBox();
			this.errorsCheck = new System.Windows.Forms.CheckBox();
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.durationNumeric)).BeginInit();
			this.SuspendLayout();
			// 
			// applyCheck
			// 
			this.applyCheck.Location = new System.Drawing.Point(8, 8);
			this.applyCheck.Name = "applyCheck";
			this.applyCheck.Size = new System.Drawing.Size(280, 20);
			this.applyCheck.TabIndex = 0;
			this.applyCheck.Text = "&Apply these filters to the SQL grid";
			// 
			// substringLabel
			// 
			this.substringLabel.Location = new System.Drawing.Point(8, 36);
			this.substringLabel.Name = "substringLabel";
			this.substringLabel.Size = new System.Drawing.Size(280, 16);
			this.substringLabel.Text = "Show only statements containing:";
			// 
			// substringText
			// 
			this.substringText.Location = new System.Drawing.Point(8, 54);
			this.substringText.Name = "substringText";
			this.substringText.Size = new System.Drawing.Size(280, 21);
			this.substringText.TabIndex = 1;
			// 
			// durationCheck
			// 
			this.durationCheck.Location = new System.Drawing.Point(8, 84);
			this.durationCheck.Name = "durationCheck";
			this.durationCheck.Size = new System.Drawing.Size(176, 20);
			this.durationCheck.TabIndex = 2;
			this.durationCheck.Text = "Minimum &duration (ms):";
			this.durationCheck.CheckedChanged += new System.EventHandler(this.durationCheck_CheckedChanged);
			// 
			// durationNumeric
			// 
			this.durationNumeric.DecimalPlaces = 2;
			this.durationNumeric.Enabled = false;
			this.durationNumeric.Location = new System.Drawing.Point(188, 84);
			this.durationNumeric.Maximum = new System.Decimal(new int[] {
																			999999,
																			0,
																			0,
																			0});
			this.durationNumeric.Name = "durationNumeric";
			this.durationNumeric.Size = new System.Drawing.Size(100, 21);
			this.durationNumeric.TabIndex = 3;
			// 
			// nestedCheck
			// 
			this.nestedCheck.Location = new System.Drawing.Point(8, 112);
			this.nestedCheck.Name = "nestedCheck";
			this.nestedCheck.Size = new System.Drawing.Size(280, 20);
			this.nestedCheck.TabIndex = 4;
			this.nestedCheck.Text = "Show only &nested SQL";
			// 
			// errorsCheck
			// 
			this.errorsCheck.Location = new System.Drawing.Point(8, 136);
			this.errorsCheck.Name = "errorsCheck";
			this.errorsCheck.Size = new System.Drawing.Size(280, 20);
			this.errorsCheck.TabIndex = 5;
			this.errorsCheck.Text = "Show only statements that &failed";
			// 
			// divider
			// 
			this.divider.Location = new System.Drawing.Point(0, 164);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(296, 3);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(136, 172);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(72, 24);
			this.okButton.TabIndex = 6;
			this.okButton.Text = "&OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(216, 172);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 7;
			this.cancelButton.Text = "&Cancel";
			// 
			// BasicFiltersForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(296, 204);
			this.Controls.Add(this.applyCheck);
			this.Controls.Add(this.substringLabel);
			this.Controls.Add(this.substringText);
			this.Controls.Add(this.durationCheck);
			this.Controls.Add(this.durationNumeric);
			this.Controls.Add(this.nestedCheck);
			this.Controls.Add(this.errorsCheck);
			this.Controls.Add(this.divider);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = PlaceholderArt.CreateIcon();
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BasicFiltersForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SQL Filters";
			((System.ComponentModel.ISupportInitialize)(this.durationNumeric)).EndInit();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// On OK the arguments get the edited values (an empty substring becomes null, an unchecked
		/// duration -1); on Cancel they are left as they were.
		/// </summary>
		public static void ViewFilters(IWin32Window owner, ref string substring, ref double duration, ref bool applyFilters, ref bool captureNestedSql, ref bool captureOnlyErrors)
		{
			using (BasicFiltersForm form = new BasicFiltersForm())
			{
				form.applyCheck.Checked = applyFilters;
				form.substringText.Text = substring == null ? string.Empty : substring;
				// A negative duration means no minimum, so the box stays unticked and the numeric
				// keeps its default value.
				form.durationCheck.Checked = duration >= 0;
				if (duration >= 0)
					form.durationNumeric.Value = Math.Min(form.durationNumeric.Maximum, Convert.ToDecimal(duration));
				form.nestedCheck.Checked = captureNestedSql;
				form.errorsCheck.Checked = captureOnlyErrors;

				if (form.ShowDialog(owner) != DialogResult.OK)
					return;

				applyFilters = form.applyCheck.Checked;
				substring = form.substringText.Text.Length == 0 ? null : form.substringText.Text;
				// An unticked box gives -1 whatever number is shown, which matches the convention
				// used on input.
				duration = form.durationCheck.Checked ? Convert.ToDouble(form.durationNumeric.Value) : -1;
				captureNestedSql = form.nestedCheck.Checked;
				captureOnlyErrors = form.errorsCheck.Checked;
			}
		}

		private void durationCheck_CheckedChanged(object sender, EventArgs e)
		{
			durationNumeric.Enabled = durationCheck.Checked;
		}
	}
}
