/*
 * Modal dialog listing in-flight SQL statements from a SqlProfilerService. The constructor is
 * protected, so callers open it through ShowActiveQueries, which disposes it on close. The list is
 * filled once on construction and again on each Refresh click, never automatically.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Lists the SQL statements the service has seen start and not yet end, oldest first.
	/// </summary>
	public class ActiveQueriesForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView queryList;
		private System.Windows.Forms.ColumnHeader startColumn;
		private System.Windows.Forms.ColumnHeader processColumn;
		private System.Windows.Forms.ColumnHeader threadColumn;
		private System.Windows.Forms.ColumnHeader databaseColumn;
		private System.Windows.Forms.ColumnHeader queryColumn;
		private System.Windows.Forms.Label countLabel;
		private System.Windows.Forms.Button refreshButton;
		private System.Windows.Forms.Button closeButton;

		private SqlProfilerService service;

		protected ActiveQueriesForm(SqlProfilerService service)
		{
			InitializeComponent();

			this.service = service;
			// Runs after both InitializeComponent and the field assignment, since it needs the
			// list view and the service.
			RefreshQueries();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.queryList = new System.Windows.Forms.ListView();
			this.startColumn = new System.Windows.Forms.ColumnHeader();
			this.processColumn = new System.Windows.Forms.ColumnHeader();
			this.threadColumn = new System.Windows.Forms.ColumnHeader();
			this.databaseColumn = new System.Windows.Forms.ColumnHeader();
			this.queryColumn = new System.Windows.Forms.ColumnHeader();
			this.countLabel = new System.Windows.Forms.Label();
			this.refreshButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// queryList
			// 
			this.queryList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.queryList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.startColumn,
																						this.processColumn,
																						this.threadColumn,
																						this.databaseColumn,
																						this.queryColumn});
			this.queryList.FullRowSelect = true;
			this.queryList.Location = new System.Drawing.Point(8, 8);
			this.queryList.Name = "queryList";
			this.queryList.Size = new System.Drawing.Size(560, 280);
			this.queryList.TabIndex = 0;
			this.queryList.View = System.Windows.Forms.View.Details;
			// 
			// startColumn
			// 
			this.startColumn.Text = "Started";
			this.startColumn.Width = 120;
			// 
			// processColumn
			// 
			this.processColumn.Text = "Process";
			this.processColumn.Width = 90;
			// 
			// threadColumn
			// 
			this.threadColumn.Text = "Thread";
			this.threadColumn.Width = 50;
			// 
			// databaseColumn
			// 
			this.databaseColumn.Text = "Database";
			this.databaseColumn.Width = 80;
			// 
			// queryColumn
			// 
			this.queryColumn.Text = "Query";
			this.queryColumn.Width = 210;
			// 
			// countLabel
			// 
			this.countLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.countLabel.Location = new System.Drawing.Point(8, 296);
			this.countLabel.Name = "countLabel";
			this.countLabel.Size = new System.Drawing.Size(392, 24);
			this.countLabel.TabIndex = 1;
			this.countLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// refreshButton
			// 
			this.refreshButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.refreshButton.Location = new System.Drawing.Point(416, 296);
			this.refreshButton.Name = "refreshButton";
			this.refreshButton.Size = new System.Drawing.Size(72, 24);
			this.refreshButton.TabIndex = 2;
			this.refreshButton.Text = "&Refresh";
			this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(496, 296);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(72, 24);
			this.closeButton.TabIndex = 3;
			this.closeButton.Text = "&Close";
			// 
			// ActiveQueriesForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(576, 328);
			this.Controls.Add(this.queryList);
			this.Controls.Add(this.countLabel);
			this.Controls.Add(this.refreshButton);
			this.Controls.Add(this.closeButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.MinimizeBox = false;
			this.Name = "ActiveQueriesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Active SQL Queries";
			this.ResumeLayout(false);

		}
		#endregion

		public static void ShowActiveQueries(IWin32Window parent, SqlProfilerService service)
		{
			using (ActiveQueriesForm form = new ActiveQueriesForm(service))
			{
				form.ShowDialog(parent);
			}
		}

		private void RefreshQueries()
		{
			StartOperationEvent[] queries = service.ActiveQueries;
			// Sorted ascending by StartTime, so the oldest query is first; Array.Sort is not
			// stable, so queries with equal times may swap between refreshes.
			Array.Sort(queries, delegate(StartOperationEvent a, StartOperationEvent b) { return a.StartTime.CompareTo(b.StartTime); });

			// BeginUpdate holds off redrawing until EndUpdate, so the list is repainted once
			// rather than once per row.
			queryList.BeginUpdate();
			queryList.Items.Clear();
			foreach (StartOperationEvent query in queries)
			{
				ListViewItem item = new ListViewItem(query.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
				item.SubItems.Add(query.ProcessName);
				item.SubItems.Add(query.ThreadID.ToString());
				item.SubItems.Add(query.DatabaseName);
				item.SubItems.Add(query.CommandText);
				queryList.Items.Add(item);
			}
			queryList.EndUpdate();
			// Counts the array just shown; for example, three rows give "3 active queries."
			countLabel.Text = queries.Length.ToString() + " active queries.";
		}

		private void refreshButton_Click(object sender, System.EventArgs e)
		{
			RefreshQueries();
		}
	}
}
