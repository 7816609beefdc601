/*
 * Shows the repository's folders and reports as a tree. Run is enabled and a description shown
 * only while a report node is selected. RunReport shows the dialog, keeps the chosen report before
 * the form is disposed, and then hands it to RunReportForm.RunReport with the connections and
 * properties. Folder nodes carry no Tag, which is how SelectedReport tells them from reports.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Lists the reports of the repository by folder; the report picked is run with RunReportForm.
	/// </summary>
	public class SelectReportForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TreeView reportTree;
		private System.Windows.Forms.Label descriptionLabel;
		private System.Windows.Forms.Button runButton;
		private System.Windows.Forms.Button cancelButton;

		protected SelectReportForm(ReportRepository repository)
		{
			InitializeComponent();

			// The tree is filled before ExpandAll, so every folder starts open.
			FillTree(reportTree.Nodes, repository.RootFolder);
			reportTree.ExpandAll();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.reportTree = new System.Windows.Forms.TreeView();
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.runButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// reportTree
			// 
			this.reportTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.reportTree.HideSelection = false;
			this.reportTree.Location = new System.Drawing.Point(8, 8);
			this.reportTree.Name = "reportTree";
			this.reportTree.Size = new System.Drawing.Size(384, 240);
			this.reportTree.TabIndex = 0;
			this.reportTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.reportTree_AfterSelect);
			this.reportTree.DoubleClick += new System.EventHandler(this.reportTree_DoubleClick);
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.descriptionLabel.Location = new System.Drawing.Point(8, 256);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(384, 40);
			this.descriptionLabel.TabIndex = 1;
			// 
			// runButton
			// 
			this.runButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.runButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.runButton.Enabled = false;
			this.runButton.Location = new System.Drawing.Point(240, 304);
			this.runButton.Name = "runButton";
			this.runButton.Size = new System.Drawing.Size(72, 24);
			this.runButton.TabIndex = 2;
			this.runButton.Text = "&Run";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(320, 304);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "&Cancel";
			// 
			// SelectReportForm
			// 
			this.AcceptButton = this.runButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(400, 336);
			this.Controls.Add(this.reportTree);
			this.Controls.Add(this.descriptionLabel);
			this.Controls.Add(this.runButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.MinimizeBox = false;
			this.Name = "SelectReportForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Browse Reports";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Adds a node per report of the folder (its Tag the report), then a node per subfolder.
		/// </summary>
		internal static void FillTree(TreeNodeCollection nodes, ReportFolder folder)
		{
			// At each level reports come before subfolders, and the recursion goes as deep as the
			// folders nest.
			foreach (IReport report in folder.Reports)
			{
				TreeNode node = new TreeNode(report.Name);
				node.Tag = report;
				nodes.Add(node);
			}
			foreach (ReportFolder child in folder.Folders)
			{
				TreeNode node = new TreeNode(child.Name);
				nodes.Add(node);
				FillTree(node.Nodes, child);
			}
		}

		/// <summary>
		/// The description shown for a report: the one its metadata gives, else its name.
		/// </summary>
		internal static string GetDescription(IReport report)
		{
			Report described = report as Report;
			// A report of another type, or one whose description is null or empty, shows its name
			// instead.
			if (described != null && described.Description != null && described.Description.Length > 0)
			{
				return described.Description;
			}
			return report.Name;
		}

		public IReport SelectedReport
		{
			// Folder nodes, and any Tag that is not an IReport, give null.
			get { return reportTree.SelectedNode == null ? null : reportTree.SelectedNode.Tag as IReport; }
		}

		public static void RunReport(IWin32Window parent, ReportRepository repository, IDbConnection sqlConnection, IDbConnection codeConnection, IDbConnection gcConnection, Hashtable properties)
		{
			IReport report;
			using (SelectReportForm form = new SelectReportForm(repository))
			{
				// Cancel, or OK with no report selected, returns without running anything. The
				// report is read inside the using block because the form is disposed after it.
				if (form.ShowDialog(parent) != DialogResult.OK || form.SelectedReport == null)
				{
					return;
				}
				report = form.SelectedReport;
			}

			RunReportForm.RunReport(parent, repository, report, sqlConnection, codeConnection, gcConnection, properties);
		}

		private void reportTree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			IReport report = SelectedReport;
			runButton.Enabled = report != null;
			descriptionLabel.Text = report == null ? "" : GetDescription(report);
		}

		private void reportTree_DoubleClick(object sender, System.EventArgs e)
		{
			if (SelectedReport != null)
			{
				// A double-click on a folder does nothing; on a report it closes the dialog as Run
				// does.
				DialogResult = DialogResult.OK;
				Close();
			}
		}
	}
}
