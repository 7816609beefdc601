using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Edits a list of filter expressions (the project's SQL or GC trace filters). An unchecked
	/// expression is kept with the "#disabled " pragma, which SqlFilter reads back as a switched-off
	/// filter.
	/// </summary>
	public class FiltersForm : System.Windows.Forms.Form
	{
		private const string DisabledPragma = "#disabled";

		private CheckedListBox filterList;
		private TextBox filterText;
		private Button addButton;
		private Button updateButton;
		private Button removeButton;
		private Label syntaxLabel;
		private Divider divider;
		private Button okButton;
		private Button cancelButton;

		protected FiltersForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.filterList = new System.Windows.Forms.CheckedListBox();
			this.filterText = new System.Windows.Forms.TextBox();
			this.addButton = new System.Windows.Forms.Button();
			this.updateButton = new System.Windows.Forms.Button();
			this.removeButton = new System.Windows.Forms.Button();
			this.syntaxLabel = new System.Windows.Forms.Label();
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// filterList
			// 
			this.filterList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.filterList.IntegralHeight = false;
			this.filterList.Location = new System.Drawing.Point(8, 8);
			this.filterList.Name = "filterList";
			this.filterList.Size = new System.Drawing.Size(360, 120);
			this.filterList.TabIndex = 0;
			this.filterList.SelectedIndexChanged += new System.EventHandler(this.filterList_SelectedIndexChanged);
			// 
			// filterText
			// 
			this.filterText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.filterText.Location = new System.Drawing.Point(8, 136);
			this.filterText.Name = "filterText";
			this.filterText.Size = new System.Drawing.Size(360, 21);
			this.filterText.TabIndex = 1;
			// 
			// syntaxLabel
			// 
			this.syntaxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.syntaxLabel.Location = new System.Drawing.Point(8, 162);
			this.syntaxLabel.Name = "syntaxLabel";
			this.syntaxLabel.Size = new System.Drawing.Size(360, 16);
			this.syntaxLabel.Text = "Unchecked filters are kept but not applied.";
			// 
			// addButton
			// 
			this.addButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.addButton.Location = new System.Drawing.Point(8, 184);
			this.addButton.Name = "addButton";
			this.addButton.Size = new System.Drawing.Size(72, 24);
			this.addButton.TabIndex = 2;
			this.addButton.Text = "&Add";
			this.addButton.Click += new System.EventHandler(this.addButton_Click);
			// 
			// updateButton
			// 
			this.updateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.updateButton.Location = new System.Drawing.Point(88, 184);
			this.updateButton.Name = "updateButton";
			this.updateButton.Size = new System.Drawing.Size(72, 24);
			this.updateButton.TabIndex = 3;
			this.updateButton.Text = "&Update";
			this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
			// 
			// removeButton
			// 
			this.removeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.removeButton.Location = new System.Drawing.Point(168, 184);
			this.removeButton.Name = "removeButton";
			this.removeButton.Size = new System.Drawing.Size(72, 24);
			this.removeButton.TabIndex = 4;
			this.removeButton.Text = "&Remove";
			this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
			// 
			// divider
			// 
			this.divider.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.divider.Location = new System.Drawing.Point(0, 216);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(376, 3);
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(216, 224);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(72, 24);
			this.okButton.TabIndex = 5;
			this.okButton.Text = "&OK";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(296, 224);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 6;
			this.cancelButton.Text = "&Cancel";
			// 
			// FiltersForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(376, 256);
			this.Controls.Add(this.filterList);
			this.Controls.Add(this.filterText);
			this.Controls.Add(this.syntaxLabel);
			this.Controls.Add(this.addButton);
			this.Controls.Add(this.updateButton);
			this.Controls.Add(this.removeButton);
			this.Controls.Add(this.divider);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Icon = PlaceholderArt.CreateIcon();
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(320, 240);
			this.Name = "FiltersForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Filters";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Returns the edited list, or null when the dialog is cancelled.
		/// </summary>
		public static string[] ViewFilters(IWin32Window owner, string[] filters)
		{
			using (FiltersForm form = new FiltersForm())
			{
				if (filters != null)
				{
					foreach (string filter in filters)
					{
						string text = filter.Trim();
						bool enabled = !text.StartsWith(DisabledPragma);
						if (!enabled)
							text = text.Substring(DisabledPragma.Length).Trim();
						form.filterList.Items.Add(text, enabled);
					}
				}

				if (form.ShowDialog(owner) != DialogResult.OK)
					return null;

				string[] result = new string[form.filterList.Items.Count];
				for (int i = 0; i < result.Length; i++)
				{
					string text = (string)form.filterList.Items[i];
					// Checked entries are saved as they are. Unchecked ones become "#disabled "
					// followed by the text.
					result[i] = form.filterList.GetItemChecked(i) ? text : DisabledPragma + " " + text;
				}
				return result;
			}
		}

		private void filterList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (filterList.SelectedIndex >= 0)
				filterText.Text = (string)filterList.SelectedItem;
		}

		private void addButton_Click(object sender, EventArgs e)
		{
			string text = filterText.Text.Trim();
			if (text.Length == 0)
				return;

			// Add returns the new index. Selecting it fires the selection handler, which copies
			// the text back into the box.
			filterList.SelectedIndex = filterList.Items.Add(text, true);
		}

		private void updateButton_Click(object sender, EventArgs e)
		{
			int index = filterList.SelectedIndex;
			string text = filterText.Text.Trim();
			if (index < 0 || text.Length == 0)
				return;

			// The check state is read before the text is replaced and restored afterwards, so an
			// update never changes whether the filter is applied.
			bool enabled = filterList.GetItemChecked(index);
			filterList.Items[index] = text;
			filterList.SetItemChecked(index, enabled);
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			int index = filterList.SelectedIndex;
			if (index < 0)
				return;

			filterList.Items.RemoveAt(index);
			// After removal the same index points at the next entry. If the last entry was
			// removed, the new last one is selected, or -1 when the list is empty.
			if (index >= filterList.Items.Count)
				index = filterList.Items.Count - 1;
			filterList.SelectedIndex = index;
		}
	}
}
