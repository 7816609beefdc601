/*
 * Wizard page that shows the active project's filter values the first time it becomes active and,
 * when Next is pressed, writes them into the wizard data. The duration boxes hold 0 to 3600000
 * with one decimal place, and a stored value of 0 is turned into -1.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Framework;

namespace Brareza.Profiling.UI.Controls.ConfigurationWizard
{
	/// <summary>
	/// The collection filters the console sets with -x, -y and -n: stored under "SqlDurationFilter",
	/// "CodeDurationFilter" (milliseconds; -1, shown as 0, is no filter) and "NestedSqlFilter", shown
	/// from the active project.
	/// </summary>
	public class AdvancedOptionsPage : StandardWizardBasePage
	{
		private Label label1;
		private TextBox textBox1;
		private Label sqlDurationLabel;
		private NumericUpDown sqlDuration;
		private Label codeDurationLabel;
		private NumericUpDown codeDuration;
		private CheckBox nestedSqlCheck;
		private Label label2;
		/// <summary>
		/// Set on first activation so returning to the page keeps the user's edits instead of
		/// reloading the project's values.
		/// </summary>
		private bool loaded;

		public AdvancedOptionsPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Places the controls; both duration boxes take one decimal place and at most 3600000.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.textBox1 = new TextBox();
			this.sqlDurationLabel = new Label();
			this.sqlDuration = new NumericUpDown();
			this.codeDurationLabel = new Label();
			this.codeDuration = new NumericUpDown();
			this.nestedSqlCheck = new CheckBox();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.Text = "Advanced Options";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// textBox1
			// 
			this.textBox1.BackColor = SystemColors.Control;
			this.textBox1.BorderStyle = BorderStyle.None;
			this.textBox1.Location = new Point(16, 104);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new Size(464, 24);
			this.textBox1.TabStop = false;
			this.textBox1.Text = "Use this page to leave out short operations:";
			// 
			// sqlDurationLabel
			// 
			this.sqlDurationLabel.Location = new Point(32, 136);
			this.sqlDurationLabel.Name = "sqlDurationLabel";
			this.sqlDurationLabel.Size = new Size(320, 22);
			this.sqlDurationLabel.Text = "Minimum SQL query duration (ms):";
			this.sqlDurationLabel.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// sqlDuration
			// 
			this.sqlDuration.DecimalPlaces = 1;
			this.sqlDuration.Location = new Point(360, 136);
			this.sqlDuration.Maximum = 3600000;
			this.sqlDuration.Name = "sqlDuration";
			this.sqlDuration.Size = new Size(120, 20);
			this.sqlDuration.TabIndex = 0;
			// 
			// codeDurationLabel
			// 
			this.codeDurationLabel.Location = new Point(32, 164);
			this.codeDurationLabel.Name = "codeDurationLabel";
			this.codeDurationLabel.Size = new Size(320, 22);
			this.codeDurationLabel.Text = "Minimum code block duration (ms):";
			this.codeDurationLabel.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// codeDuration
			// 
			this.codeDuration.DecimalPlaces = 1;
			this.codeDuration.Location = new Point(360, 164);
			this.codeDuration.Maximum = 3600000;
			this.codeDuration.Name = "codeDuration";
			this.codeDuration.Size = new Size(120, 20);
			this.codeDuration.TabIndex = 1;
			// 
			// nestedSqlCheck
			// 
			this.nestedSqlCheck.Location = new Point(32, 192);
			this.nestedSqlCheck.Name = "nestedSqlCheck";
			this.nestedSqlCheck.Size = new Size(448, 24);
			this.nestedSqlCheck.TabIndex = 2;
			this.nestedSqlCheck.Text = "Collect only SQL queries run inside a profiled code block.";
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To continue, click Next.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// AdvancedOptionsPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.sqlDurationLabel, this.sqlDuration,
				this.codeDurationLabel, this.codeDuration, this.nestedSqlCheck, this.label2 });
			this.Name = "AdvancedOptionsPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Shows the active project's filters the first time the page is shown.
		/// </summary>
		protected override void OnPageActive()
		{
			base.OnPageActive();
			if (loaded)
				return;
			loaded = true;

			// With no active project the boxes keep their defaults of 0 and unchecked.
			Project project = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;
			if (project != null)
			{
				// Clamped into the box's range, since an out-of-range Value throws: -1 shows as 0
				// and anything above 3600000 shows as 3600000.
				sqlDuration.Value = Math.Min(sqlDuration.Maximum, (decimal)Math.Max(0, project.SqlTraceDurationFilter));
				codeDuration.Value = Math.Min(codeDuration.Maximum, (decimal)Math.Max(0, project.CodeTraceDurationFilter));
				nestedSqlCheck.Checked = project.SqlTraceNestedSqlFilter;
			}
		}

		protected override bool OnNextPage()
		{
			// 0 becomes -1 and any other value is stored as a double, so 12.5 stays 12.5; this
			// runs on every Next, after which the base handler decides whether to move on.
			Wizard.SetWizardData("SqlDurationFilter", sqlDuration.Value == 0 ? -1 : (double)sqlDuration.Value);
			Wizard.SetWizardData("CodeDurationFilter", codeDuration.Value == 0 ? -1 : (double)codeDuration.Value);
			Wizard.SetWizardData("NestedSqlFilter", nestedSqlCheck.Checked);
			return base.OnNextPage();
		}
	}
}
