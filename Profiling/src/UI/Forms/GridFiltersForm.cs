/*
 * Shows the grid filters of the SQL, code and GC transforms together in one checked list. From it
 * the user can enable, disable, delete, clear, create and edit filters, and a single tri-state
 * checkbox controls the grid-filter override of all three transforms. When the window becomes
 * visible it rebuilds the list and subscribes to the transforms' collection and override events,
 * and it unsubscribes when hidden or closed. The `filters` list stays index-parallel to the
 * checked list items, so a list index finds its filter object. Collection events off the UI thread
 * are marshalled with BeginInvoke and coalesced, and two suspend flags stop the form's own updates
 * from being written back into the model.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Profiling.Framework.GridFilters;
using Brareza;
using Brareza.Profiling.UI;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Summary description for GridFilters.
	/// </summary>
	public class GridFiltersForm : System.Windows.Forms.Form
	{
		#region Private Variables

		/// <summary>
		/// Static, so it is shared by every instance of the form; Point.Empty means no instance has
		/// been moved yet, which keeps the designer's CenterScreen start position.
		/// </summary>
		private static Point defaultLocation = Point.Empty;

		private System.Windows.Forms.Panel basicPanel;
		private System.Windows.Forms.Button newButton;
		private System.Windows.Forms.Button deleteButton;
		private System.Windows.Forms.CheckedListBox filterList;
		private Brareza.Diagnostics.UI.Controls.RichTextBoxEx filterText;
		private System.Windows.Forms.Button clearBasicButton;
        private System.Windows.Forms.CheckBox overrideCheck;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Holds the GridFilter objects in the same order as filterList.Items (SQL filters, then
		/// code, then GC), so index i in one is index i in the other.
		/// </summary>
		private ArrayList filters = new ArrayList();
		/// <summary>
		/// Tracks the current subscription state so RegisterEventHandlers can ignore repeated
		/// requests.
		/// </summary>
		private bool eventHandlersRegistered;
		/// <summary>
		/// The handler delegates are created once in the constructor, and the same instances are
		/// used for both subscribing and unsubscribing.
		/// </summary>
		private GridFilterCollectionChangedEventHandler sqlCollectionChangedHandler;
		private GridFilterCollectionChangedEventHandler codeCollectionChangedHandler;
        private GridFilterCollectionChangedEventHandler gcCollectionChangedHandler;
        private EventHandler gridFilterOverrideChangedHandler;
		private MainForm mainForm;
		/// <summary>
		/// Either 0 or 1; 1 means a marshalled RefreshList call is queued on the UI thread but has
		/// not run yet.
		/// </summary>
		private int pendingRefreshes;
		/// <summary>
		/// Set while RefreshList changes check marks, so filterList_ItemCheck does not write those
		/// changes back into the filters.
		/// </summary>
		private bool suspendListEvents;
        /// <summary>
        /// Re-entrancy guard shared by RefreshOverrideCheck and overrideCheck_CheckedChanged, so a
        /// change made by one of them is not echoed back by the other.
        /// </summary>
        private bool suspendOverride;
		#endregion
		#region Private Delegates

		private delegate void InvokeLinkDelegate(string linkText);
		private delegate void RefreshListDelegate(bool fullRefresh);

		#endregion

		#region Constructor

		public GridFiltersForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			sqlCollectionChangedHandler = new GridFilterCollectionChangedEventHandler(SqlCollectionChangedHandler);
			codeCollectionChangedHandler = new GridFilterCollectionChangedEventHandler(CodeCollectionChangedHandler);
            gcCollectionChangedHandler = new GridFilterCollectionChangedEventHandler(GCCollectionChangedHandler);
            gridFilterOverrideChangedHandler = new EventHandler(GridFilterOverrideChangedHandler);
		}


		#endregion

		#region Dispose

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Designer Code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.basicPanel = new System.Windows.Forms.Panel();
			this.overrideCheck = new System.Windows.Forms.CheckBox();
			this.clearBasicButton = new System.Windows.Forms.Button();
			this.deleteButton = new System.Windows.Forms.Button();
			this.newButton = new System.Windows.Forms.Button();
			this.filterText = new Brareza.Diagnostics.UI.Controls.RichTextBoxEx();
			this.filterList = new System.Windows.Forms.CheckedListBox();
			this.basicPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// basicPanel
			// 
			this.basicPanel.Controls.Add(this.overrideCheck);
			this.basicPanel.Controls.Add(this.clearBasicButton);
			this.basicPanel.Controls.Add(this.deleteButton);
			this.basicPanel.Controls.Add(this.newButton);
			this.basicPanel.Controls.Add(this.filterText);
			this.basicPanel.Controls.Add(this.filterList);
			this.basicPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.basicPanel.Location = new System.Drawing.Point(0, 0);
			this.basicPanel.Name = "basicPanel";
			this.basicPanel.Size = new System.Drawing.Size(376, 240);
			this.basicPanel.TabIndex = 4;
			// 
			// overrideCheck
			// 
			this.overrideCheck.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.overrideCheck.Location = new System.Drawing.Point(8, 216);
			this.overrideCheck.Name = "overrideCheck";
			this.overrideCheck.Size = new System.Drawing.Size(184, 16);
			this.overrideCheck.TabIndex = 8;
			this.overrideCheck.Text = "Override standard grid filtering.";
            this.overrideCheck.CheckedChanged += new System.EventHandler(this.overrideCheck_CheckedChanged);
			// 
			// clearBasicButton
			// 
			this.clearBasicButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.clearBasicButton.Location = new System.Drawing.Point(296, 8);
			this.clearBasicButton.Name = "clearBasicButton";
			this.clearBasicButton.Size = new System.Drawing.Size(72, 24);
			this.clearBasicButton.TabIndex = 7;
			this.clearBasicButton.Text = "&Clear";
			this.clearBasicButton.Click += new System.EventHandler(this.clearBasicButton_Click);
			// 
			// deleteButton
			// 
			this.deleteButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.deleteButton.Enabled = false;
			this.deleteButton.Location = new System.Drawing.Point(216, 8);
			this.deleteButton.Name = "deleteButton";
			this.deleteButton.Size = new System.Drawing.Size(72, 24);
			this.deleteButton.TabIndex = 6;
			this.deleteButton.Text = "&Delete";
			this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
			// 
			// newButton
			// 
			this.newButton.Location = new System.Drawing.Point(8, 8);
			this.newButton.Name = "newButton";
			this.newButton.Size = new System.Drawing.Size(72, 24);
			this.newButton.TabIndex = 4;
			this.newButton.Text = "&New...";
			this.newButton.Click += new System.EventHandler(this.newButton_Click);
			// 
			// filterText
			// 
			this.filterText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.filterText.Location = new System.Drawing.Point(8, 136);
			this.filterText.Name = "filterText";
			this.filterText.ReadOnly = true;
			this.filterText.Size = new System.Drawing.Size(360, 72);
			this.filterText.TabIndex = 3;
			this.filterText.Text = "";
			this.filterText.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.filterText_LinkClicked);
			// 
			// filterList
			// 
			this.filterList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.filterList.IntegralHeight = false;
			this.filterList.Location = new System.Drawing.Point(8, 40);
			this.filterList.Name = "filterList";
			this.filterList.Size = new System.Drawing.Size(360, 88);
			this.filterList.TabIndex = 2;
			this.filterList.SelectedIndexChanged += new System.EventHandler(this.filterList_SelectedIndexChanged);
			this.filterList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.filterList_ItemCheck);
			// 
			// GridFiltersForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(376, 240);
			this.Controls.Add(this.basicPanel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Icon = PlaceholderArt.CreateIcon();
			this.MinimumSize = new System.Drawing.Size(384, 248);
			this.Name = "GridFiltersForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Smart Grid Filters";
			this.TopMost = true;
			this.basicPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		#region Protected Methods

		protected override void SetVisibleCore(bool value)
		{
			// If any instance was moved earlier, the window opens at that spot; StartPosition must
			// be Manual for the assigned Location to be used instead of centering.
			if (defaultLocation != Point.Empty)
			{
				this.StartPosition = FormStartPosition.Manual;
				this.Location = defaultLocation;
			}
			base.SetVisibleCore (value);
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged (e);
			if (Visible)
			{
				// The list and checkbox are brought up to date before subscribing, so events
				// arriving after this point only have to update already-populated controls.
				PopulateList();
				RefreshOverrideCheck();

				RegisterEventHandlers(true);
			}
			else
			{
				RegisterEventHandlers(false);
			}
		}

		private void RegisterEventHandlers(bool register)
		{
			// Returns early when already in the requested state, so showing the window twice does
			// not add the handlers twice, and hiding then closing does not remove them twice.
			if (eventHandlersRegistered == register)
				return;

			eventHandlersRegistered = register;

			if (register)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.CollectionChanged += sqlCollectionChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.CollectionChanged += codeCollectionChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.CollectionChanged += gcCollectionChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverrideChanged += gridFilterOverrideChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverrideChanged += gridFilterOverrideChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverrideChanged += gridFilterOverrideChangedHandler;
			}
			else
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.CollectionChanged -= sqlCollectionChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.CollectionChanged -= codeCollectionChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.CollectionChanged -= gcCollectionChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverrideChanged -= gridFilterOverrideChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverrideChanged -= gridFilterOverrideChangedHandler;
				Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverrideChanged -= gridFilterOverrideChangedHandler;
			}
		}

		protected override void OnLocationChanged(EventArgs e)
		{
			base.OnLocationChanged (e);
			// Every move updates the shared location, so the next instance to be shown opens where
			// this one was last placed.
			defaultLocation = this.Location;
		}	

		protected override void OnClosed(EventArgs e)
		{
			// Unsubscribes on close as well as on hide, so the application's transform collections
			// stop calling into this form once it is closed.
			RegisterEventHandlers(false);
			base.OnClosed (e);
		}

		protected virtual void PopulateList()
		{
			// The selection is remembered before the items are cleared, so it can be restored
			// (clamped) after the rebuild.
			int selectedIndex = filterList.SelectedIndex;

			try
			{
				filterList.BeginUpdate();

				this.filters.Clear();
				this.filterList.Items.Clear();			
			
				GridFilterCollection col = Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters;
				// Each collection is locked while it is enumerated, using the same collection
				// object that deleteButton_Click and clearBasicButton_Click lock when they change
				// it.
				lock (col)
				{
					foreach (GridFilter filter in col)
					{
						filterList.Items.Add(filter.GetDescription(), filter.Enabled);
						filters.Add(filter);
					}
				}

				col = Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters;
				lock (col)
				{
					foreach (GridFilter filter in col)
					{
						filterList.Items.Add(filter.GetDescription(), filter.Enabled);
						filters.Add(filter);
					}
				}

				col = Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters;
				lock (col)
				{
					foreach (GridFilter filter in col)
					{
						filterList.Items.Add(filter.GetDescription(), filter.Enabled);
						filters.Add(filter);
					}
				}
			}
			finally
			{
				filterList.EndUpdate();
			}

			// Clamps the old selection into the new range: 5 items shrinking to 3 with index 4
			// selected gives 2, and an empty list gives 0 then -1, which clears the selection so
			// RefreshSelection blanks the text and disables Delete.
			if (selectedIndex < 0)
				selectedIndex = 0;

			if (selectedIndex >= filterList.Items.Count)
				selectedIndex = filterList.Items.Count-1;

			filterList.SelectedIndex = selectedIndex;
			RefreshSelection();
		}

		#endregion

		#region Public Properties

		public MainForm MainForm
		{
			get { return this.mainForm; }
			set { this.mainForm = value; }
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// ItemCheck fires before the check mark changes, so the new state is read from e.NewValue
		/// and written straight to the matching filter's Enabled property.
		/// </summary>
		private void filterList_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (suspendListEvents)
				return;

			int index = e.Index;
			// Ignores indices outside the parallel filters list.
			if (index < 0 || index>=filters.Count)
				return;

			((GridFilter)filters[index]).Enabled = (e.NewValue == CheckState.Checked);
		}

		private void SqlCollectionChangedHandler(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e)
		{
			// Enable and disable changes only need the check marks resynced; any other change type
			// may add, remove or reorder filters, so the list is rebuilt.
			if (e.Type == GridFilterCollectionChangeType.ItemDisabled ||
				e.Type == GridFilterCollectionChangeType.ItemEnabled)
			{
				RefreshList(false);
			}
			else
			{
				RefreshList(true);
			}
		}

		private void CodeCollectionChangedHandler(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e)
		{
			if (e.Type == GridFilterCollectionChangeType.ItemDisabled ||
				e.Type == GridFilterCollectionChangeType.ItemEnabled)
			{
				RefreshList(false);
			}
			else
			{
				RefreshList(true);
			}
		}

		private void GCCollectionChangedHandler(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e)
		{
			if (e.Type == GridFilterCollectionChangeType.ItemDisabled ||
				e.Type == GridFilterCollectionChangeType.ItemEnabled)
			{
				RefreshList(false);
			}
			else
			{
				RefreshList(true);
			}
		}

		private void RefreshList(bool fullRefresh)
		{	
			// Collection events can be raised on other threads, and the controls must only be
			// touched on the UI thread.
			if (this.InvokeRequired)
			{
				// There can be bursts of refreshes, so don't queue them up.
				if (0 == System.Threading.Interlocked.CompareExchange(ref pendingRefreshes, 1, 0))
				{
					this.BeginInvoke(new RefreshListDelegate(this.RefreshList), new object[]{fullRefresh});
				}
				return;
			}
			
			// The flag is reset before the work is done, so a change that arrives during this
			// refresh can queue another one.
			System.Threading.Interlocked.CompareExchange(ref pendingRefreshes, 0, 1);

			try
			{
				suspendListEvents = true;
		
				if (!fullRefresh)
				{
					// Relies on filters and filterList having the same length and order; each
					// item's check mark is set from its filter's Enabled value.
					for (int i=0; i<filters.Count; i++)
					{
						GridFilter filter = (GridFilter)filters[i];
						filterList.SetItemChecked(i, filter.Enabled);
					}
				} 
				else 
				{
					PopulateList();
				}
			}
			finally
			{
				suspendListEvents = false;
			}
		}

		private void newButton_Click(object sender, System.EventArgs e)
		{
			// The dialog creates the filter; the new list item appears through the
			// collection-changed events.
			NewGridFilterForm.NewFilter(this);
		}

		private void deleteButton_Click(object sender, System.EventArgs e)
		{
			int index = filterList.SelectedIndex;
			if (index < 0 || index>=filters.Count)
				return;

			// The owning collection is not recorded, so Remove is tried on all three collections.
			GridFilter original = (GridFilter)filters[index];
			
			// Remove from actual filters.
			lock (Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Remove(original);
			}

			lock (Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Remove(original);
			}

			lock (Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Remove(original);
			}


			// After the removal the list may have been rebuilt with fewer items, so the old index
			// is clamped to the last item, or to -1 if the list is now empty.
			if (index < 0)
				index = 0;

			if (index >= filterList.Items.Count)
				index = filterList.Items.Count-1;

			filterList.SelectedIndex = index;
		}

		private void filterList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			RefreshSelection();
		}

		private void RefreshSelection()
		{
			// SelectedIndex can be used on filters directly because the two lists are parallel.
			if (filterList.SelectedIndex != -1)
			{
				ShowDescription((GridFilter)filters[filterList.SelectedIndex]);
				deleteButton.Enabled = true;
			}
			else
			{
				ShowDescription(null);
				deleteButton.Enabled = false;
			}
		}

		private void ShowDescription(GridFilter filter)
		{
			// The box is cleared first, so a null filter leaves it empty.
			filterText.Text = string.Empty;
			if (filter == null)
				return;

			// Each advanced filter kind shows one link whose target names its kind, followed by
			// its where clause after a blank line if that clause is non-empty.
			if (filter is Profiling.Framework.GridFilters.SqlAdvancedGridFilter)
			{
				filterText.AppendText("Click ");
				filterText.InsertLink("here", "<Advanced SQL>");
				filterText.AppendText(" to edit this filter.");

				string whereClause = ((Profiling.Framework.GridFilters.SqlAdvancedGridFilter)filter).WhereClause;
				if (whereClause != null && whereClause.Length > 0)
				{
					filterText.AppendText("\r\n");
					filterText.AppendText("\r\n");
					filterText.AppendText(whereClause);
				}
				return;
			}
			else if (filter is Profiling.Framework.GridFilters.CodeAdvancedGridFilter)
			{
				filterText.AppendText("Click ");
				filterText.InsertLink("here", "<Advanced Code>");
				filterText.AppendText(" to edit this filter.");

				string whereClause = ((Profiling.Framework.GridFilters.CodeAdvancedGridFilter)filter).WhereClause;
				if (whereClause != null && whereClause.Length > 0)
				{
					filterText.AppendText("\r\n");
					filterText.AppendText("\r\n");
					filterText.AppendText(whereClause);
				}
				return;
			}
			else if (filter is Profiling.Framework.GridFilters.GCAdvancedGridFilter)
			{
				filterText.AppendText("Click ");
				filterText.InsertLink("here", "<Advanced GC>");
				filterText.AppendText(" to edit this filter.");

				string whereClause = ((Profiling.Framework.GridFilters.GCAdvancedGridFilter)filter).WhereClause;
				if (whereClause != null && whereClause.Length > 0)
				{
					filterText.AppendText("\r\n");
					filterText.AppendText("\r\n");
					filterText.AppendText(whereClause);
				}
				return;
			}

			// Parse description to insert links
			string description = filter.GetDescriptionMarkup();
			// Markup sections are enclosed in pairs of '?', each holding "target:display". For
			// example, "Over ?Threshold:500 ms? only" appends "Over ", then a link shown as "500
			// ms" with target "Threshold", then " only".
			int lastIndex = 0;
			int controlIndex = description.IndexOf('?');
			// A '?' in the last position cannot open a section, so it is left for the final append
			// as plain text.
			while (controlIndex >= 0 && controlIndex < description.Length-1)
			{
				int lastControlIndex = description.IndexOf('?', controlIndex+1);
				// An unpaired '?' ends parsing; the rest of the string, including that '?', is
				// appended as plain text.
				if (lastControlIndex < 0)
					break;

				// This the whole control duration, e.g. ?link:text?
				string control = description.Substring(controlIndex+1, lastControlIndex-controlIndex-1);

				// Output anything between the last one and this one
				if (controlIndex > lastIndex)
				{
					string text = description.Substring(lastIndex, (controlIndex-lastIndex));
					filterText.AppendText(text);
				}

				string[] parts = control.Split(':');
				// Everything after the first ':' becomes the display text, so "?Time:12:30?" shows
				// "12:30"; with no ':' the whole section is both the text and the target.
				string displayText = parts.Length > 1 ? string.Join(":", parts, 1, parts.Length-1) : parts[0];
				filterText.InsertLink(displayText, parts[0]);

				// Consume this one
				lastIndex = lastControlIndex+1;
				// Stops once the closing '?' was the last character, since nothing remains to
				// append.
				if (lastIndex >= description.Length)
					break;

				// Find next one
				controlIndex = description.IndexOf('?', lastIndex);
			}

			// Finish description
			if (lastIndex < description.Length)
				filterText.AppendText(description.Substring(lastIndex));
		}

		private void filterText_LinkClicked(object sender, LinkClickedEventArgs e)
		{
			// Posting the call makes it run after the LinkClicked event has returned, so the
			// editor dialog opens outside the rich text box's event handling.
			this.BeginInvoke(new InvokeLinkDelegate(this.InvokeLink), new object[]{e.LinkText});
		}

		private void InvokeLink(string linkText)
		{
			if (linkText == null)
				return;

			// Keeps the text after the first '#': "x#Threshold" gives "Threshold"; with no '#',
			// IndexOf returns -1, so the whole string is kept.
			string optionName = linkText.Substring(linkText.IndexOf('#')+1);

			int index = filterList.SelectedIndex;
			if (index < 0 || index>=filters.Count)
				return;

			GridFilter filter = (GridFilter)filters[index];

			Framework.GridFilters.GridFilterOption option = null;
			// Advanced filters ignore the option name and open the advanced editor for the whole
			// filter.
			if (filter is Profiling.Framework.GridFilters.SqlAdvancedGridFilter || filter is Profiling.Framework.GridFilters.CodeAdvancedGridFilter || filter is Profiling.Framework.GridFilters.GCAdvancedGridFilter)
			{
				GridFilterAdvancedForm.EditAdvancedFilter(this, filter);
			}
			else
			{
				// Option names are matched exactly; the first option with the same name is the one
				// edited.
				foreach (Framework.GridFilters.GridFilterOption curOption in filter.GetOptions())
				{
					if (curOption.Name == optionName)
					{
						option = curOption;
						break;
					}
				}
				
				// A link that matches no option of the selected filter does nothing.
				if (option == null)
					return; // Invalid option?

				GridFilterOptionForm.EditFilterOption(this, filter, option);
			}
		}

		#endregion

		private void clearBasicButton_Click(object sender, System.EventArgs e)
		{
			// All three collections are cleared, each under its own lock; while the window is
			// subscribed, their change events rebuild the list.
			lock (Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Clear();
			}

			lock (Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Clear();
			}

			lock (Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters)
			{
				Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Clear();
			}
		}

		private void RefreshOverrideCheck()
		{
			if (suspendOverride)
				return;

			try
			{
				// Setting CheckState below can raise overrideCheck_CheckedChanged, which returns
				// at once while this flag is set, so the displayed state is not written back to
				// the transforms.
				suspendOverride = true;

                bool overrideSql = Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverride;
                bool overrideCode = Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverride;
                bool overrideGC = Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverride;
                // Checked only when all three overrides are true, Unchecked only when all are
                // false, and Indeterminate when they differ; for example, SQL true, code false and
                // GC true gives Indeterminate.
                if (overrideSql == true && overrideCode != false && overrideGC != false)
                    overrideCheck.CheckState = CheckState.Checked;
                else if(overrideSql == false && overrideCode == false && overrideGC == false)
                    overrideCheck.CheckState = CheckState.Unchecked;
                else
                    overrideCheck.CheckState = CheckState.Indeterminate;
			}
			finally
			{
				suspendOverride = false;
			}
		}

		/// <summary>
		/// All three transforms' override-changed events share this handler, which recomputes the
		/// checkbox from all three values.
		/// </summary>
		private void GridFilterOverrideChangedHandler(object sender, EventArgs e)
		{
			RefreshOverrideCheck();
		}

		private void overrideCheck_CheckedChanged(object sender, System.EventArgs e)
		{
			if (suspendOverride)
				return;

			try
			{
				suspendOverride = true;

				// Indeterminate matches neither branch, so it leaves every transform unchanged. If
				// the setters raise GridFilterOverrideChanged synchronously, RefreshOverrideCheck
				// returns at once because suspendOverride is set.
				if (overrideCheck.CheckState == CheckState.Checked)
				{
					Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverride = true;
					Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverride = true;
					Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverride = true;
				}
				else if (overrideCheck.CheckState == CheckState.Unchecked)
				{
					Profiling.ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverride = false;
					Profiling.ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverride = false;
					Profiling.ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverride = false;
				}
			}
			finally
			{
				suspendOverride = false;
			}
		}
	}
}
