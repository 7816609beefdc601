/*
 * A dialog lets the user type a query, pick one of three profiler connections by name, and see the
 * rows in a results window. The constructor maps the combo box entries to the connections, so the
 * selected text is also the connection key handed to the report. Run trims the query and passes it
 * to RunQuery, which runs it as a report that fills a DataTable. Run then shows either the error
 * in a message box or the table in ResultsForm. The dialog stays open for further queries.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Runs a query typed by the user on one of the profiler's connections and shows its rows in
	/// ResultsForm.
	/// </summary>
	public class CustomQueryForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label queryLabel;
		private System.Windows.Forms.TextBox queryText;
		private System.Windows.Forms.Label targetLabel;
		private System.Windows.Forms.ComboBox targetCombo;
		private System.Windows.Forms.Button runButton;
		private System.Windows.Forms.Button closeButton;

		private Hashtable connections = new Hashtable();

		protected CustomQueryForm(IDbConnection sqlConnection, IDbConnection codeConnection, IDbConnection gcConnection)
		{
			InitializeComponent();

			// The keys are the connection names the reports use.
			connections["SQL"] = sqlConnection;
			connections["Code"] = codeConnection;
			connections["GC"] = gcConnection;
			// Selecting the first entry makes sure SelectedItem is never null when Run is clicked,
			// since the drop-down list cannot be emptied by the user.
			targetCombo.SelectedIndex = 0;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.queryLabel = new System.Windows.Forms.Label();
			this.queryText = new System.Windows.Forms.TextBox();
			this.targetLabel = new System.Windows.Forms.Label();
			this.targetCombo = new System.Windows.Forms.ComboBox();
			this.runButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// queryLabel
			// 
			this.queryLabel.Location = new System.Drawing.Point(8, 8);
			this.queryLabel.Name = "queryLabel";
			this.queryLabel.Size = new System.Drawing.Size(200, 16);
			this.queryLabel.TabIndex = 0;
			this.queryLabel.Text = "&Query:";
			// 
			// queryText
			// 
			this.queryText.AcceptsReturn = true;
			this.queryText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.queryText.Font = new System.Drawing.Font("Courier New", 9F);
			this.queryText.Location = new System.Drawing.Point(8, 28);
			this.queryText.Multiline = true;
			this.queryText.Name = "queryText";
			this.queryText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.queryText.Size = new System.Drawing.Size(480, 200);
			this.queryText.TabIndex = 1;
			this.queryText.WordWrap = false;
			// 
			// targetLabel
			// 
			this.targetLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.targetLabel.Location = new System.Drawing.Point(8, 240);
			this.targetLabel.Name = "targetLabel";
			this.targetLabel.Size = new System.Drawing.Size(64, 21);
			this.targetLabel.TabIndex = 2;
			this.targetLabel.Text = "&Database:";
			this.targetLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// targetCombo
			// 
			this.targetCombo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.targetCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.targetCombo.Items.AddRange(new object[] { "SQL", "Code", "GC" });
			this.targetCombo.Location = new System.Drawing.Point(76, 240);
			this.targetCombo.Name = "targetCombo";
			this.targetCombo.Size = new System.Drawing.Size(120, 21);
			this.targetCombo.TabIndex = 3;
			// 
			// runButton
			// 
			this.runButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.runButton.Location = new System.Drawing.Point(336, 240);
			this.runButton.Name = "runButton";
			this.runButton.Size = new System.Drawing.Size(72, 24);
			this.runButton.TabIndex = 4;
			this.runButton.Text = "&Run";
			this.runButton.Click += new System.EventHandler(this.runButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(416, 240);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(72, 24);
			this.closeButton.TabIndex = 5;
			this.closeButton.Text = "&Close";
			// 
			// CustomQueryForm
			// 
			this.AcceptButton = this.runButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(496, 272);
			this.Controls.Add(this.queryLabel);
			this.Controls.Add(this.queryText);
			this.Controls.Add(this.targetLabel);
			this.Controls.Add(this.targetCombo);
			this.Controls.Add(this.runButton);
			this.Controls.Add(this.closeButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.MinimizeBox = false;
			this.Name = "CustomQueryForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Custom Query";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public static void CustomQuery(IWin32Window parent, IDbConnection sqlConnection, IDbConnection codeConnection, IDbConnection gcConnection)
		{
			using (CustomQueryForm form = new CustomQueryForm(sqlConnection, codeConnection, gcConnection))
			{
				form.ShowDialog(parent);
			}
		}

		/// <summary>
		/// Runs the query as a report on the chosen connection and returns its rows; a failed
		/// query throws the report's error.
		/// </summary>
		protected virtual DataTable RunQuery(string query, string target)
		{
			DataTableResultsWriter writer = new DataTableResultsWriter();
			QuickReport report = new QuickReport(query, target);

			ReportHandle handle = report.BeginRun(writer, connections, new Hashtable(), null);
			// EndRun stops a run that is not complete, so wait for it first.
			while (!report.IsComplete(handle))
			{
				Thread.Sleep(20);
			}
			report.EndRun(handle);

			// An error recorded during the run is thrown to the caller, where runButton_Click
			// turns it into a message box.
			Exception error = report.GetError(handle);
			if (error != null)
			{
				throw error;
			}
			return writer.Table;
		}

		private void runButton_Click(object sender, System.EventArgs e)
		{
			string query = queryText.Text.Trim();
			if (query.Length == 0)
			{
				return;
			}

			DataTable table;
			Cursor = Cursors.WaitCursor;
			try
			{
				table = RunQuery(query, (string) targetCombo.SelectedItem);
			}
			catch (Exception exception)
			{
				MessageBox.Show(this, "Query failed: " + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			finally
			{
				// This restores the cursor after both success and failure, including the early
				// return from the catch block.
				Cursor = Cursors.Default;
			}

			ResultsForm.ShowResults(this, table, (string) targetCombo.SelectedItem);
		}
	}
}
