/*
 * Final report wizard page. Each time it becomes active it shows the report chosen on the earlier
 * page, and the checkbox enables the file box and Browse. On Finish it builds a property table and
 * runs the report through RunReportForm with the repository and three connections taken from
 * shared wizard data.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Reporting;
using Brareza.Profiling.UI.Forms;

namespace Brareza.Profiling.UI.Controls.ReportWizard
{
	/// <summary>
	/// Last page: whether the chosen "Report" is also saved as HTML; Finish runs it with
	/// RunReportForm over the wizard's connections.
	/// </summary>
	public class ConfigureReportPage : StandardWizardBasePage
	{
		private Label label1;
		private Label reportLabel;
		private CheckBox autoSaveCheck;
		private TextBox fileNameBox;
		private Button browseButton;
		private Label label2;

		public ConfigureReportPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.reportLabel = new Label();
			this.autoSaveCheck = new CheckBox();
			this.fileNameBox = new TextBox();
			this.browseButton = new Button();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Report Options";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// reportLabel
			// 
			this.reportLabel.Location = new Point(16, 100);
			this.reportLabel.Name = "reportLabel";
			this.reportLabel.Size = new Size(464, 40);
			this.reportLabel.TabIndex = 1;
			// 
			// autoSaveCheck
			// 
			this.autoSaveCheck.Location = new Point(16, 148);
			this.autoSaveCheck.Name = "autoSaveCheck";
			this.autoSaveCheck.Size = new Size(464, 22);
			this.autoSaveCheck.TabIndex = 2;
			this.autoSaveCheck.Text = "Also save the report as HTML:";
			this.autoSaveCheck.CheckedChanged += new EventHandler(this.autoSaveCheck_CheckedChanged);
			// 
			// fileNameBox
			// 
			this.fileNameBox.Enabled = false;
			this.fileNameBox.Location = new Point(32, 174);
			this.fileNameBox.Name = "fileNameBox";
			this.fileNameBox.Size = new Size(360, 20);
			this.fileNameBox.TabIndex = 3;
			// 
			// browseButton
			// 
			this.browseButton.Enabled = false;
			this.browseButton.Location = new Point(400, 172);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new Size(80, 24);
			this.browseButton.TabIndex = 4;
			this.browseButton.Text = "&Browse...";
			this.browseButton.Click += new EventHandler(this.browseButton_Click);
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To run the report, click Finish.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// ConfigureReportPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.reportLabel, this.autoSaveCheck, this.fileNameBox, this.browseButton, this.label2 });
			this.Name = "ConfigureReportPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		protected override void OnPageActive()
		{
			// Read on every activation, so going back and picking another report refreshes the
			// text; with no report stored the label is blank.
			IReport report = Wizard.GetWizardData("Report") as IReport;
			reportLabel.Text = report == null ? "" : report.Name + ": " + SelectReportForm.GetDescription(report);
		}

		private void autoSaveCheck_CheckedChanged(object sender, EventArgs e)
		{
			// Both controls follow the checkbox; a name typed while they are enabled stays in the
			// box but is ignored once the box is unchecked.
			fileNameBox.Enabled = browseButton.Enabled = autoSaveCheck.Checked;
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.DefaultExt = "htm";
				dialog.Filter = "HTML Files (*.htm;*.html)|*.htm;*.html|All Files (*.*)|*.*";
				dialog.FileName = fileNameBox.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					fileNameBox.Text = dialog.FileName;
			}
		}

		/// <summary>
		/// Runs the report; an empty file name saves it under the next free name beside the
		/// program, as the report batch does.
		/// </summary>
		protected override bool OnNextPage()
		{
			IReport report = Wizard.GetWizardData("Report") as IReport;
			if (report == null)
			{
				// With no report the wizard stays on this page and nothing runs.
				return false;
			}

			Hashtable properties = new Hashtable();
			properties["BatchMode"] = "BatchMode";
			if (autoSaveCheck.Checked)
			{
				properties["AutoSave"] = true;
				if (fileNameBox.Text.Trim().Length > 0)
					properties["AutoSavePath"] = fileNameBox.Text.Trim();
			}

			// The report is run before the base page finishes the wizard; a stored wizard value of
			// another type makes these casts throw.
			RunReportForm.RunReport(Wizard, (ReportRepository) Wizard.GetWizardData("Repository"), report,
				(IDbConnection) Wizard.GetWizardData("SqlConnection"),
				(IDbConnection) Wizard.GetWizardData("CodeConnection"),
				(IDbConnection) Wizard.GetWizardData("GCConnection"),
				properties);
			return base.OnNextPage();
		}
	}
}
