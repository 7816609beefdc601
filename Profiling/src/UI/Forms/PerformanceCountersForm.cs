/*
 * Shows a dialog that loads the performance counter definitions of the published code and SQL
 * profiler services into two list views, lets the user add and remove rows, and on OK writes both
 * lists back to the services as new arrays. Both tabs are built by the same CreatePage and share
 * one set of event handlers. GetPage finds the sender's tab from the prefix of its control name,
 * so every control on a tab must be named with "code" or "sql" first. Each row's sub-items, the
 * tab's text boxes and the definition constructor's arguments all use the same column order.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Edits the performance counters of the code service (name, category, sub-category) and of
	/// the SQL service (name, filter expression); saving the project takes them from the services.
	/// </summary>
	public class PerformanceCountersForm : System.Windows.Forms.Form
	{
		private TabControl tabs;
		private TabPage codePage;
		private TabPage sqlPage;
		private ListView codeList;
		private ListView sqlList;
		/// <summary>
		/// One text box per column of codeList, in column order: box i shows and supplies
		/// SubItems[i] of a row; CreatePage fills the array.
		/// </summary>
		private TextBox[] codeFields;
		private TextBox[] sqlFields;
		private Divider divider;
		private Button okButton;
		private Button cancelButton;

		/// <summary>
		/// Protected, so code outside the class and its subclasses opens the dialog through
		/// EditPerformanceCounters.
		/// </summary>
		protected PerformanceCountersForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// CreatePage runs in here, so codeList, sqlList and both field arrays exist before any
		/// handler or EditPerformanceCounters touches them.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabs = new System.Windows.Forms.TabControl();
			this.codePage = new System.Windows.Forms.TabPage();
			this.sqlPage = new System.Windows.Forms.TabPage();
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.tabs.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabs
			// 
			this.tabs.Controls.Add(this.codePage);
			this.tabs.Controls.Add(this.sqlPage);
			this.tabs.Location = new System.Drawing.Point(8, 8);
			this.tabs.Name = "tabs";
			this.tabs.Size = new System.Drawing.Size(424, 248);
			this.tabs.TabIndex = 0;
			// 
			// codePage, sqlPage
			// 
			this.codePage.Name = "codePage";
			this.codePage.Text = "Code";
			this.codeList = CreatePage(this.codePage, "code", new string[] { "Name", "Category", "Sub-category" }, out this.codeFields);
			this.sqlPage.Name = "sqlPage";
			this.sqlPage.Text = "SQL";
			this.sqlList = CreatePage(this.sqlPage, "sql", new string[] { "Name", "Filter" }, out this.sqlFields);
			// 
			// divider
			// 
			this.divider.Location = new System.Drawing.Point(0, 264);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(440, 3);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(280, 272);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(72, 24);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "&OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(360, 272);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "&Cancel";
			// 
			// PerformanceCountersForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(440, 304);
			this.Controls.Add(this.tabs);
			this.Controls.Add(this.divider);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = PlaceholderArt.CreateIcon();
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PerformanceCountersForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Performance Counters";
			this.tabs.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Lays out one page: the counter list, a text box per column and the Add and Remove
		/// buttons. Controls are named prefix + "List", prefix + column index and prefix + "Add" / "Remove".
		/// </summary>
		private ListView CreatePage(TabPage page, string prefix, string[] columns, out TextBox[] fields)
		{
			ListView list = new ListView();
			list.FullRowSelect = true;
			list.HideSelection = false;
			list.Location = new Point(8, 8);
			list.MultiSelect = false;
			list.Name = prefix + "List";
			list.Size = new Size(400, 130);
			list.View = View.Details;
			page.Controls.Add(list);

			// The text boxes share the list's 400 pixel width with 8 pixel gaps: 3 columns give
			// (400 - 16) / 3 = 128, at x 8, 144 and 280, and the last ends at 408 like the list; 2
			// columns give 196, at x 8 and 212.
			int width = (400 - 8 * (columns.Length - 1)) / columns.Length;
			fields = new TextBox[columns.Length];
			for (int i = 0; i < columns.Length; i++)
			{
				// Header width is 400 / n - 2: 131 for 3 columns, 198 for 2.
				list.Columns.Add(columns[i], 400 / columns.Length - 2, HorizontalAlignment.Left);

				Label label = new Label();
				label.Location = new Point(8 + i * (width + 8), 144);
				label.Size = new Size(width, 16);
				label.Text = columns[i] + ":";
				page.Controls.Add(label);

				fields[i] = new TextBox();
				fields[i].Location = new Point(8 + i * (width + 8), 160);
				fields[i].Name = prefix + i;
				fields[i].Size = new Size(width, 21);
				page.Controls.Add(fields[i]);
			}

			Button addButton = new Button();
			addButton.Location = new Point(256, 188);
			addButton.Name = prefix + "Add";
			addButton.Size = new Size(72, 24);
			addButton.Text = "&Add";
			// Both tabs' Add buttons share this handler, which tells them apart by the Name set
			// just above.
			addButton.Click += new EventHandler(this.addButton_Click);
			page.Controls.Add(addButton);

			Button removeButton = new Button();
			removeButton.Location = new Point(336, 188);
			removeButton.Name = prefix + "Remove";
			removeButton.Size = new Size(72, 24);
			removeButton.Text = "&Remove";
			removeButton.Click += new EventHandler(this.removeButton_Click);
			page.Controls.Add(removeButton);

			// Selecting a row only copies it into the text boxes. Add always appends a new row, so
			// changing a counter means Remove and then Add.
			list.SelectedIndexChanged += new EventHandler(this.list_SelectedIndexChanged);
			return list;
		}

		public static void EditPerformanceCounters(IWin32Window owner)
		{
			CodeProfilerService codeService = CodeProfilerService.PublishedService;
			SqlProfilerService sqlService = SqlProfilerService.PublishedService;
			// If either service is unpublished, no dialog is shown and neither service changes,
			// even when the other is available.
			if (codeService == null || sqlService == null)
				return;

			using (PerformanceCountersForm form = new PerformanceCountersForm())
			{
				// A null array just leaves the list empty.
				if (codeService.PerformanceCounters != null)
				{
					foreach (CodeProfiling.PerformanceCounterDefinition counter in codeService.PerformanceCounters)
						form.codeList.Items.Add(new ListViewItem(new string[] { counter.Name, counter.Category, counter.SubCategory }));
				}
				if (sqlService.PerformanceCounters != null)
				{
					foreach (SQLProfiling.PerformanceCounterDefinition counter in sqlService.PerformanceCounters)
						form.sqlList.Items.Add(new ListViewItem(new string[] { counter.Name, counter.Filter }));
				}

				// Cancel or closing the window leaves both services untouched.
				if (form.ShowDialog(owner) != DialogResult.OK)
					return;

				// On OK the lists replace the services' arrays whole, in list order. An empty list
				// gives an empty array, not null, and duplicate rows are kept.
				ArrayList codeCounters = new ArrayList();
				foreach (ListViewItem item in form.codeList.Items)
					codeCounters.Add(new CodeProfiling.PerformanceCounterDefinition(item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text));
				codeService.PerformanceCounters = (CodeProfiling.PerformanceCounterDefinition[])codeCounters.ToArray(typeof(CodeProfiling.PerformanceCounterDefinition));

				ArrayList sqlCounters = new ArrayList();
				foreach (ListViewItem item in form.sqlList.Items)
					sqlCounters.Add(new SQLProfiling.PerformanceCounterDefinition(item.SubItems[0].Text, item.SubItems[1].Text));
				sqlService.PerformanceCounters = (SQLProfiling.PerformanceCounterDefinition[])sqlCounters.ToArray(typeof(SQLProfiling.PerformanceCounterDefinition));
			}
		}

		private void GetPage(object sender, out ListView list, out TextBox[] fields)
		{
			// Only a "code" prefix picks the code tab; any other name counts as the SQL tab.
			bool code = ((Control)sender).Name.StartsWith("code");
			list = code ? codeList : sqlList;
			fields = code ? codeFields : sqlFields;
		}

		private void list_SelectedIndexChanged(object sender, EventArgs e)
		{
			ListView list;
			TextBox[] fields;
			GetPage(sender, out list, out fields);
			// The event also fires when the selection is cleared, for example after Remove; the
			// text boxes then keep their last values.
			if (list.SelectedItems.Count == 0)
				return;

			for (int i = 0; i < fields.Length; i++)
				fields[i].Text = list.SelectedItems[0].SubItems[i].Text;
		}

		/// <summary>
		/// A counter needs a name; the other fields may stay empty.
		/// </summary>
		private void addButton_Click(object sender, EventArgs e)
		{
			ListView list;
			TextBox[] fields;
			GetPage(sender, out list, out fields);
			// A name that is only whitespace counts as empty and is silently ignored. Names are
			// not checked for duplicates.
			if (fields[0].Text.Trim().Length == 0)
				return;

			string[] values = new string[fields.Length];
			for (int i = 0; i < fields.Length; i++)
				values[i] = fields[i].Text.Trim();
			list.Items.Add(new ListViewItem(values));
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			ListView list;
			TextBox[] fields;
			GetPage(sender, out list, out fields);
			// MultiSelect is off, so at most one row is removed; with no row selected nothing
			// happens.
			if (list.SelectedItems.Count > 0)
				list.Items.Remove(list.SelectedItems[0]);
		}
	}
}
