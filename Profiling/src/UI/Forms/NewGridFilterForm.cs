/*
 * Lists every concrete GridFilter subclass in GridFilter's own assembly that carries
 * GridFilterDetailsAttribute and whose transform currently exists, sorted by its displayed text.
 * Choosing a kind enables OK and shows its description. On OK, NewFilter creates the filter with
 * its parameterless constructor and adds it to the collection GetFilters returns for the
 * attribute's filter type.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Profiling.Framework.Modules;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Lists the grid filter kinds (each GridFilter class with GridFilterDetailsAttribute) whose
	/// transform exists, and adds a new filter of the chosen kind to that transform's filters.
	/// </summary>
	public class NewGridFilterForm : System.Windows.Forms.Form
	{
		private ListBox kindList;
		private Label descriptionLabel;
		private Divider divider;
		private Button okButton;
		private Button cancelButton;

		/// <summary>
		/// Instances come from NewFilter, which fills the kind list before showing the dialog.
		/// </summary>
		protected NewGridFilterForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.kindList = new System.Windows.Forms.ListBox();
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// kindList
			// 
			this.kindList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.kindList.IntegralHeight = false;
			this.kindList.Location = new System.Drawing.Point(8, 8);
			this.kindList.Name = "kindList";
			this.kindList.Size = new System.Drawing.Size(312, 160);
			this.kindList.TabIndex = 0;
			this.kindList.SelectedIndexChanged += new System.EventHandler(this.kindList_SelectedIndexChanged);
			this.kindList.DoubleClick += new System.EventHandler(this.kindList_DoubleClick);
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.descriptionLabel.Location = new System.Drawing.Point(8, 176);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(312, 32);
			// 
			// divider
			// 
			this.divider.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.divider.Location = new System.Drawing.Point(0, 212);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(328, 3);
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Enabled = false;
			this.okButton.Location = new System.Drawing.Point(168, 220);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(72, 24);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "&OK";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(248, 220);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "&Cancel";
			// 
			// NewGridFilterForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(328, 252);
			this.Controls.Add(this.kindList);
			this.Controls.Add(this.descriptionLabel);
			this.Controls.Add(this.divider);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Icon = PlaceholderArt.CreateIcon();
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(280, 200);
			this.Name = "NewGridFilterForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "New Smart Grid Filter";
			this.ResumeLayout(false);
		}

		public static void NewFilter(IWin32Window owner)
		{
			using (NewGridFilterForm form = new NewGridFilterForm())
			{
				foreach (Type type in typeof(GridFilter).Assembly.GetTypes())
				{
					if (type.IsAbstract || !typeof(GridFilter).IsAssignableFrom(type))
						continue;

					object[] attributes = type.GetCustomAttributes(typeof(GridFilterDetailsAttribute), true);
					// Kinds whose transform is null are skipped, so the list offers only filters
					// that can be added now.
					if (attributes.Length == 0 || GetFilters(((GridFilterDetailsAttribute)attributes[0]).Type) == null)
						continue;

					form.kindList.Items.Add(new FilterKind(type, (GridFilterDetailsAttribute)attributes[0]));
				}
				// Sorting uses FilterKind.ToString, so all "Code: …" entries come before "Sql: …"
				// entries.
				form.kindList.Sorted = true;

				if (form.ShowDialog(owner) != DialogResult.OK || form.kindList.SelectedItem == null)
					return;

				FilterKind kind = (FilterKind)form.kindList.SelectedItem;
				// The collection is looked up again after the dialog closes, and the add is done
				// under a lock on it.
				GridFilterCollection filters = GetFilters(kind.Details.Type);
				lock (filters)
				{
					filters.Add((GridFilter)Activator.CreateInstance(kind.Type));
				}
			}
		}

		/// <summary>
		/// The filters of the transform that shows the given kind of event, or null while that
		/// transform does not exist.
		/// </summary>
		private static GridFilterCollection GetFilters(GridFilterType type)
		{
			UIModule uiModule = ProfilerApplication.CurrentApplication.UIModule;
			switch (type)
			{
				case GridFilterType.Sql:
					return uiModule.SqlTransform == null ? null : uiModule.SqlTransform.GridFilters;
				case GridFilterType.Code:
					return uiModule.CodeTransform == null ? null : uiModule.CodeTransform.GridFilters;
				// Every type other than Sql and Code, GC included, maps to the GC transform.
				default:
					return uiModule.GCTransform == null ? null : uiModule.GCTransform.GridFilters;
			}
		}

		private void kindList_SelectedIndexChanged(object sender, EventArgs e)
		{
			FilterKind kind = (FilterKind)kindList.SelectedItem;
			okButton.Enabled = kind != null;
			// The option names stand between '?' in the description; they are shown bare here.
			descriptionLabel.Text = kind == null ? string.Empty : kind.Details.Description.Replace("?", string.Empty);
		}

		private void kindList_DoubleClick(object sender, EventArgs e)
		{
			// Setting DialogResult on a modal form closes it, so a double-click on an item acts
			// like OK.
			if (kindList.SelectedItem != null)
				this.DialogResult = DialogResult.OK;
		}

		private class FilterKind
		{
			public readonly Type Type;
			public readonly GridFilterDetailsAttribute Details;

			public FilterKind(Type type, GridFilterDetailsAttribute details)
			{
				this.Type = type;
				this.Details = details;
			}

			public override string ToString()
			{
				return Details.Type.ToString() + ": " + Details.Name;
			}
		}
	}
}
