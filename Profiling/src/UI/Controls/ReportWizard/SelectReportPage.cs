/*
 * Report wizard page that shows the repository's folders and reports in a tree. The tree is built
 * once, on first activation, and the Next button tracks whether the selected node carries a
 * report, so a folder node leaves it disabled. The chosen report goes to shared data on Next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Reporting;
using Brareza.Profiling.UI.Forms;

namespace Brareza.Profiling.UI.Controls.ReportWizard
{
	/// <summary>
	/// Lists the reports of the wizard's "Repository" by folder; the one picked is stored as
	/// "Report".
	/// </summary>
	public class SelectReportPage : StandardWizardBasePage
	{
		private Label label1;
		private TreeView reportTree;
		private Label descriptionLabel;

		public SelectReportPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.reportTree = new TreeView();
			this.descriptionLabel = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select a Report";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// reportTree
			// 
			this.reportTree.HideSelection = false;
			this.reportTree.Location = new Point(16, 100);
			this.reportTree.Name = "reportTree";
			this.reportTree.Size = new Size(464, 160);
			this.reportTree.TabIndex = 1;
			this.reportTree.AfterSelect += new TreeViewEventHandler(this.reportTree_AfterSelect);
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Location = new Point(16, 264);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new Size(464, 40);
			this.descriptionLabel.TabIndex = 2;
			// 
			// SelectReportPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.reportTree, this.descriptionLabel });
			this.Name = "SelectReportPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		private IReport SelectedReport
		{
			// Only nodes whose Tag holds an IReport count; folder nodes and no selection both give
			// null.
			get { return reportTree.SelectedNode == null ? null : reportTree.SelectedNode.Tag as IReport; }
		}

		protected override void OnPageActive()
		{
			// Filling only an empty tree keeps the selection when the user comes back to this
			// page.
			if (reportTree.Nodes.Count == 0)
			{
				ReportRepository repository = Wizard.GetWizardData("Repository") as ReportRepository;
				if (repository != null)
				{
					SelectReportForm.FillTree(reportTree.Nodes, repository.RootFolder);
					reportTree.ExpandAll();
				}
			}
			Wizard.NextButtonEnabled = SelectedReport != null;
		}

		private void reportTree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			IReport report = SelectedReport;
			descriptionLabel.Text = report == null ? "" : SelectReportForm.GetDescription(report);
			Wizard.NextButtonEnabled = report != null;
		}

		protected override bool OnNextPage()
		{
			if (SelectedReport == null)
			{
				return false;
			}
			Wizard.SetWizardData("Report", SelectedReport);
			return base.OnNextPage();
		}
	}
}
