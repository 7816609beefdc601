/*
 * A modal dialog edits the code grid's category filters and flags. ViewFilters fills the known
 * list from the passthrough filter's categories, loads the current allow and deny entries and
 * flags, and shows the form. On OK it rebuilds both arrays from the list boxes and reads the flags
 * back. Picking a known category copies it into the text box. Allow and Deny put that text into
 * one list and take it out of the other. Remove acts on whichever list holds a selection.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.CodeProfiling.Filters;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Edits the code category filters: the allowed and denied "Category" or
	/// "Category\SubCategory" entries, picked from the categories the passthrough filter has seen
	/// or typed in, and the top-level, implicit and minimum duration settings.
	/// </summary>
	public class CategoryFiltersForm : System.Windows.Forms.Form
	{
		private Label knownLabel;
		private ListBox knownList;
		private TextBox categoryText;
		private Button allowButton;
		private Button denyButton;
		private Button removeButton;
		private Label allowLabel;
		private ListBox allowList;
		private Label denyLabel;
		private ListBox denyList;
		private CheckBox applyCheck;
		private CheckBox implicitCheck;
		private CheckBox topLevelCheck;
		private CheckBox captureTopLevelCheck;
		private CheckBox durationCheck;
		private NumericUpDown durationNumeric;
		private Divider divider;
		private Button okButton;
		private Button cancelButton;

		protected CategoryFiltersForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.knownLabel = new System.Windows.Forms.Label();
			this.knownList = new System.Windows.Forms.ListBox();
			this.categoryText = new System.Windows.Forms.TextBox();
			this.allowButton = new System.Windows.Forms.Button();
			this.denyButton = new System.Windows.Forms.Button();
			this.removeButton = new System.Windows.Forms.Button();
			this.allowLabel = new System.Windows.Forms.Label();
			this.allowList = new System.Windows.Forms.ListBox();
			this.denyLabel = new System.Windows.Forms.Label();
			this.denyList = new System.Windows.Forms.ListBox();
			this.applyCheck = new System.Windows.Forms.CheckBox();
			this.implicitCheck = new System.Windows.Forms.CheckBox();
			this.topLevelCheck = new System.Windows.Forms.CheckBox();
			this.captureTopLevelCheck = new System.Windows.Forms.CheckBox();
			this.durationCheck = new System.Windows.Forms.CheckBox();
			this.durationNumeric = new System.Windows.Forms.NumericUpDown();
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.durationNumeric)).BeginInit();
			this.SuspendLayout();
			// 
			// knownLabel
			// 
			this.knownLabel.Location = new System.Drawing.Point(8, 8);
			this.knownLabel.Name = "knownLabel";
			this.knownLabel.Size = new System.Drawing.Size(200, 16);
			this.knownLabel.Text = "Categories:";
			// 
			// knownList
			// 
			this.knownList.IntegralHeight = false;
			this.knownList.Location = new System.Drawing.Point(8, 26);
			this.knownList.Name = "knownList";
			this.knownList.Size = new System.Drawing.Size(200, 190);
			this.knownList.Sorted = true;
			this.knownList.TabIndex = 0;
			this.knownList.SelectedIndexChanged += new System.EventHandler(this.knownList_SelectedIndexChanged);
			// 
			// categoryText
			// 
			this.categoryText.Location = new System.Drawing.Point(8, 222);
			this.categoryText.Name = "categoryText";
			this.categoryText.Size = new System.Drawing.Size(200, 21);
			this.categoryText.TabIndex = 1;
			// 
			// allowButton
			// 
			this.allowButton.Location = new System.Drawing.Point(216, 40);
			this.allowButton.Name = "allowButton";
			this.allowButton.Size = new System.Drawing.Size(72, 24);
			this.allowButton.TabIndex = 2;
			this.allowButton.Text = "&Allow >";
			this.allowButton.Click += new System.EventHandler(this.allowButton_Click);
			// 
			// denyButton
			// 
			this.denyButton.Location = new System.Drawing.Point(216, 136);
			this.denyButton.Name = "denyButton";
			this.denyButton.Size = new System.Drawing.Size(72, 24);
			this.denyButton.TabIndex = 3;
			this.denyButton.Text = "&Deny >";
			this.denyButton.Click += new System.EventHandler(this.denyButton_Click);
			// 
			// removeButton
			// 
			this.removeButton.Location = new System.Drawing.Point(216, 220);
			this.removeButton.Name = "removeButton";
			this.removeButton.Size = new System.Drawing.Size(72, 24);
			this.removeButton.TabIndex = 4;
			this.removeButton.Text = "< &Remove";
			this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
			// 
			// allowLabel
			// 
			this.allowLabel.Location = new System.Drawing.Point(296, 8);
			this.allowLabel.Name = "allowLabel";
			this.allowLabel.Size = new System.Drawing.Size(200, 16);
			this.allowLabel.Text = "Allowed:";
			// 
			// allowList
			// 
			this.allowList.IntegralHeight = false;
			this.allowList.Location = new System.Drawing.Point(296, 26);
			this.allowList.Name = "allowList";
			this.allowList.Size = new System.Drawing.Size(200, 90);
			this.allowList.Sorted = true;
			this.allowList.TabIndex = 5;
			this.allowList.Enter += new System.EventHandler(this.allowList_Enter);
			// 
			// denyLabel
			// 
			this.denyLabel.Location = new System.Drawing.Point(296, 122);
			this.denyLabel.Name = "denyLabel";
			this.denyLabel.Size = new System.Drawing.Size(200, 16);
			this.denyLabel.Text = "Denied:";
			// 
			// denyList
			// 
			this.denyList.IntegralHeight = false;
			this.denyList.Location = new System.Drawing.Point(296, 140);
			this.denyList.Name = "denyList";
			this.denyList.Size = new System.Drawing.Size(200, 103);
			this.denyList.Sorted = true;
			this.denyList.TabIndex = 6;
			this.denyList.Enter += new System.EventHandler(this.denyList_Enter);
			// 
			// applyCheck
			// 
			this.applyCheck.Location = new System.Drawing.Point(8, 252);
			this.applyCheck.Name = "applyCheck";
			this.applyCheck.Size = new System.Drawing.Size(240, 20);
			this.applyCheck.TabIndex = 7;
			this.applyCheck.Text = "Apply the filters to the code &grid";
			// 
			// implicitCheck
			// 
			this.implicitCheck.Location = new System.Drawing.Point(8, 274);
			this.implicitCheck.Name = "implicitCheck";
			this.implicitCheck.Size = new System.Drawing.Size(240, 20);
			this.implicitCheck.TabIndex = 8;
			this.implicitCheck.Text = "Deny categories that are not &listed";
			// 
			// topLevelCheck
			// 
			this.topLevelCheck.Location = new System.Drawing.Point(256, 252);
			this.topLevelCheck.Name = "topLevelCheck";
			this.topLevelCheck.Size = new System.Drawing.Size(240, 20);
			this.topLevelCheck.TabIndex = 9;
			this.topLevelCheck.Text = "Filter &top-level events only";
			// 
			// captureTopLevelCheck
			// 
			this.captureTopLevelCheck.Location = new System.Drawing.Point(256, 274);
			this.captureTopLevelCheck.Name = "captureTopLevelCheck";
			this.captureTopLevelCheck.Size = new System.Drawing.Size(240, 20);
			this.captureTopLevelCheck.TabIndex = 10;
			this.captureTopLevelCheck.Text = "Always &capture top-level events";
			// 
			// durationCheck
			// 
			this.durationCheck.Location = new System.Drawing.Point(8, 298);
			this.durationCheck.Name = "durationCheck";
			this.durationCheck.Size = new System.Drawing.Size(176, 20);
			this.durationCheck.TabIndex = 11;
			this.durationCheck.Text = "Minimum d&uration (ms):";
			this.durationCheck.CheckedChanged += new System.EventHandler(this.durationCheck_CheckedChanged);
			// 
			// durationNumeric
			// 
			this.durationNumeric.DecimalPlaces = 2;
			this.durationNumeric.Enabled = false;
			this.durationNumeric.Location = new System.Drawing.Point(188, 298);
			this.durationNumeric.Maximum = new System.Decimal(new int[] {
																			999999,
																			0,
																			0,
																			0});
			this.durationNumeric.Name = "durationNumeric";
			this.durationNumeric.Size = new System.Drawing.Size(100, 21);
			this.durationNumeric.TabIndex = 12;
			// 
			// divider
			// 
			this.divider.Location = new System.Drawing.Point(0, 326);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(504, 3);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(344, 334);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(72, 24);
			this.okButton.TabIndex = 13;
			this.okButton.Text = "&OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(424, 334);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 14;
			this.cancelButton.Text = "&Cancel";
			// 
			// CategoryFiltersForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(504, 366);
			this.Controls.Add(this.knownLabel);
			this.Controls.Add(this.knownList);
			this.Controls.Add(this.categoryText);
			this.Controls.Add(this.allowButton);
			this.Controls.Add(this.denyButton);
			this.Controls.Add(this.removeButton);
			this.Controls.Add(this.allowLabel);
			this.Controls.Add(this.allowList);
			this.Controls.Add(this.denyLabel);
			this.Controls.Add(this.denyList);
			this.Controls.Add(this.applyCheck);
			this.Controls.Add(this.implicitCheck);
			this.Controls.Add(this.topLevelCheck);
			this.Controls.Add(this.captureTopLevelCheck);
			this.Controls.Add(this.durationCheck);
			this.Controls.Add(this.durationNumeric);
			this.Controls.Add(this.divider);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = PlaceholderArt.CreateIcon();
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CategoryFiltersForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Code Filters";
			((System.ComponentModel.ISupportInitialize)(this.durationNumeric)).EndInit();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Returns true on OK, with the arguments set to the edited values (an unchecked duration
		/// is -1); on Cancel returns false and leaves them as they were.
		/// </summary>
		public static bool ViewFilters(IWin32Window owner, ref string[] filterAllow, ref string[] filterDeny, ref bool applyTransform, ref bool filterImplicit, ref bool filterTopLevel, ref double minimumDuration, ref bool captureTopLevel, PassthroughCodeFilter passthroughFilter)
		{
			using (CategoryFiltersForm form = new CategoryFiltersForm())
			{
				// Without a passthrough filter the known list stays empty, and categories can only
				// be typed in.
				if (passthroughFilter != null)
					form.knownList.Items.AddRange(passthroughFilter.DumpCategories());
				if (filterAllow != null)
					form.allowList.Items.AddRange(filterAllow);
				if (filterDeny != null)
					form.denyList.Items.AddRange(filterDeny);
				form.applyCheck.Checked = applyTransform;
				form.implicitCheck.Checked = filterImplicit;
				form.topLevelCheck.Checked = filterTopLevel;
				form.captureTopLevelCheck.Checked = captureTopLevel;
				form.durationCheck.Checked = minimumDuration >= 0;
				if (minimumDuration >= 0)
					form.durationNumeric.Value = Math.Min(form.durationNumeric.Maximum, Convert.ToDecimal(minimumDuration));

				if (form.ShowDialog(owner) != DialogResult.OK)
					return false;

				// The arrays come back in the list boxes' sorted order, not in the order they were
				// passed in.
				filterAllow = ToArray(form.allowList.Items);
				filterDeny = ToArray(form.denyList.Items);
				applyTransform = form.applyCheck.Checked;
				filterImplicit = form.implicitCheck.Checked;
				filterTopLevel = form.topLevelCheck.Checked;
				captureTopLevel = form.captureTopLevelCheck.Checked;
				minimumDuration = form.durationCheck.Checked ? Convert.ToDouble(form.durationNumeric.Value) : -1;
				return true;
			}
		}

		private static string[] ToArray(ListBox.ObjectCollection items)
		{
			string[] result = new string[items.Count];
			// CopyTo needs every item to be a string. The allow and deny lists only receive
			// strings, either from the passed arrays or from the text box.
			items.CopyTo(result, 0);
			return result;
		}

		/// <summary>
		/// A category is listed on one side at most: moving it to one list takes it off the other.
		/// </summary>
		private void MoveCategory(ListBox target, ListBox other)
		{
			// Trimming makes " Data " and "Data" the same entry, and blank or all-space text is
			// ignored.
			string category = categoryText.Text.Trim();
			if (category.Length == 0)
				return;

			// Removing from the other list first keeps an entry off both sides. The Contains check
			// stops a duplicate when the entry is already on the target side.
			other.Items.Remove(category);
			if (!target.Items.Contains(category))
				target.Items.Add(category);
		}

		private void knownList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The selection can be null, for example when nothing is selected, so it is ignored
			// then.
			if (knownList.SelectedItem != null)
				categoryText.Text = (string)knownList.SelectedItem;
		}

		private void allowButton_Click(object sender, EventArgs e)
		{
			MoveCategory(allowList, denyList);
		}

		private void denyButton_Click(object sender, EventArgs e)
		{
			MoveCategory(denyList, allowList);
		}

		private void allowList_Enter(object sender, EventArgs e)
		{
			denyList.ClearSelected();
		}

		private void denyList_Enter(object sender, EventArgs e)
		{
			allowList.ClearSelected();
		}

		private void durationCheck_CheckedChanged(object sender, EventArgs e)
		{
			durationNumeric.Enabled = durationCheck.Checked;
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			// The allowed list is checked first. Entering either list clears the other's
			// selection, so normally only one list has a selected item.
			if (allowList.SelectedItem != null)
				allowList.Items.Remove(allowList.SelectedItem);
			else if (denyList.SelectedItem != null)
				denyList.Items.Remove(denyList.SelectedItem);
		}
	}
}
