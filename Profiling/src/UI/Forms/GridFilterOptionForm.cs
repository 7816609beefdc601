/*
 * A modal dialog edits one GridFilterOption: EditFilterOption creates the form, Initialize chooses
 * an editor from the option's ValidValues and MemberType and loads the current value, and
 * OnClosing writes the edited value back into option.OptionValue. Once the dialog returns,
 * EditFilterOption hands that value to option.SetValue for the given filter. The three editors sit
 * at the same position, and Initialize makes only one of them visible. The editType field, set in
 * Initialize, decides both how the value is loaded and how it is saved.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Diagnostics.UI.Forms;
using Brareza.Profiling.Framework.GridFilters;

namespace Brareza.Profiling.UI.Forms
{
	public class GridFilterOptionForm : System.Windows.Forms.Form
	{
		private Divider divider;
		private Button closeButton;
		private TextBox optionText;
		private ComboBox optionCombo;
		private GridFilterOption option;
		private NumericUpDown optionNumeric;
		private EditType editType;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Protected so that instances are only created through EditFilterOption.
		/// </summary>
		protected GridFilterOptionForm()
		{
			InitializeComponent();
		}
		
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.divider = new Brareza.Diagnostics.UI.Controls.Divider();
			this.closeButton = new System.Windows.Forms.Button();
			this.optionText = new System.Windows.Forms.TextBox();
			this.optionCombo = new System.Windows.Forms.ComboBox();
			this.optionNumeric = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.optionNumeric)).BeginInit();
			this.SuspendLayout();
			// 
			// divider
			// 
			this.divider.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.divider.Location = new System.Drawing.Point(0, 56);
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(304, 3);
			this.divider.TabIndex = 2;
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.closeButton.Location = new System.Drawing.Point(216, 64);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(72, 24);
			this.closeButton.TabIndex = 3;
			this.closeButton.Text = "&Close";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// optionText
			// 
			this.optionText.Location = new System.Drawing.Point(8, 16);
			this.optionText.Name = "optionText";
			this.optionText.Size = new System.Drawing.Size(280, 21);
			this.optionText.TabIndex = 4;
			this.optionText.Text = "";
			this.optionText.Visible = false;
			this.optionText.Leave += new System.EventHandler(this.optionText_Leave);
			this.optionText.Enter += new System.EventHandler(this.optionText_Enter);
			// 
			// optionCombo
			// 
			this.optionCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.optionCombo.Location = new System.Drawing.Point(8, 16);
			this.optionCombo.Name = "optionCombo";
			this.optionCombo.Size = new System.Drawing.Size(280, 21);
			this.optionCombo.TabIndex = 5;
			this.optionCombo.Visible = false;
			// 
			// optionNumeric
			// 
			this.optionNumeric.Location = new System.Drawing.Point(8, 16);
			this.optionNumeric.Maximum = new System.Decimal(new int[] {
																		   999999,
																		   0,
																		   0,
																		   0});
			this.optionNumeric.Minimum = new System.Decimal(new int[] {
																		   999999,
																		   0,
																		   0,
																		   -2147483648});
			this.optionNumeric.Name = "optionNumeric";
			this.optionNumeric.Size = new System.Drawing.Size(280, 21);
			this.optionNumeric.TabIndex = 6;
			this.optionNumeric.Visible = false;
			// 
			// GridFilterOptionForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(298, 95);
			this.Controls.Add(this.optionNumeric);
			this.Controls.Add(this.optionCombo);
			this.Controls.Add(this.optionText);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.divider);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = PlaceholderArt.CreateIcon();
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GridFilterOptionForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Filter Option";
			((System.ComponentModel.ISupportInitialize)(this.optionNumeric)).EndInit();
			this.ResumeLayout(false);

		}

		public static void EditFilterOption(IWin32Window parent, GridFilter filter, GridFilterOption option)
		{
			GridFilterOptionForm form = new GridFilterOptionForm();
			// The option must be assigned before Initialize, which reads it.
			form.option = option;
			form.Initialize();
			form.ShowDialog(parent);
			// ShowDialog only returns once OnClosing has run without cancelling, so OptionValue
			// already holds the edited value here.
			option.SetValue(filter, option.OptionValue);
		}

		void Initialize()
		{
			// Choose the correct control to edit the filter option, depending on the data type of
			// the option and the fact whether it has ValidValues or not
			object optionValue = option.OptionValue;
			editType = EditType.Text;
			// ValidValues takes precedence over MemberType. A null MemberType, or a type other
			// than int, long, float, decimal, double or DateTime, falls back to plain text.
			if (option.ValidValues != null)
			{
				editType = EditType.ValidValues;
			}
			else
			{
				Type type = option.MemberType;
				if (type != null)
				{
					if (type == typeof(int) || type == typeof(long))
					{
						editType = EditType.Integer;
					}
					else if (type == typeof(float) || type == typeof(decimal) || type == typeof(double))
					{
						editType = EditType.Decimal;
					}
					else if (type == typeof(DateTime))
					{
						editType = EditType.DateTime;
					}
				}
			}
			switch(editType)
			{
				case EditType.Text:
					optionText.Visible = true; 
					optionCombo.Visible = false; 
					optionNumeric.Visible = false;
					optionText.Text = Convert.ToString(option.OptionValue);
					break;
				case EditType.Integer:
					optionText.Visible = false; 
					optionCombo.Visible = false; 
					optionNumeric.Visible = true;
					optionNumeric.DecimalPlaces = 0;
					// The designer limits the box to -999999..999999; the range is widened here
					// when the current value lies outside it.
					decimal integerValue = Convert.ToDecimal(option.OptionValue);
					// For example, a value of 2000000 raises Maximum to 2000000, while a value of
					// 5 leaves the range at -999999..999999.
					optionNumeric.Maximum = Math.Max(optionNumeric.Maximum, integerValue);
					optionNumeric.Minimum = Math.Min(optionNumeric.Minimum, integerValue);
					optionNumeric.Value = integerValue;
					break;
				case EditType.Decimal:
					optionText.Visible = false; 
					optionCombo.Visible = false; 
					optionNumeric.Visible = true;
					optionNumeric.DecimalPlaces = 4;
					optionNumeric.Value = Convert.ToDecimal(option.OptionValue);
					break;
				case EditType.ValidValues:
					optionText.Visible = false; 
					optionCombo.Visible = true; 
					optionNumeric.Visible = false;
					// The combo is a DropDownList, so setting Text selects a matching item if one
					// exists. Otherwise nothing is selected, and closing stores null.
					optionCombo.Items.AddRange(option.ValidValues);
					optionCombo.Text = Convert.ToString(option.OptionValue);
					break;
				case EditType.DateTime:
					optionText.Visible = true; 
					optionCombo.Visible = false; 
					optionNumeric.Visible = false;
					DateTime dateOptionValue = (DateTime)option.OptionValue;
					// MinValue and MaxValue are both shown as the format pattern, which marks an
					// unset date. On close, the pattern maps back to MinValue only.
					if (dateOptionValue == DateTime.MinValue || dateOptionValue == DateTime.MaxValue)
					{
						optionText.Text = "yyyy-MM-dd HH:mm:ss.fff";						
					}
					else
					{
						optionText.Text = dateOptionValue.ToString("yyyy-MM-dd HH:mm:ss.fff");
					}
					break;
			}
		}

		#region Event Handlers

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing (e);
			switch (editType)
			{
				case EditType.Text:
					option.OptionValue = optionText.Text; 
					break;
				case EditType.Integer:
					option.OptionValue = Convert.ToInt32(optionNumeric.Value);
					break;
				case EditType.Decimal:
					option.OptionValue = optionNumeric.Value;
					break;
				case EditType.ValidValues:
					if (optionCombo.SelectedIndex < 0)
					{
						option.OptionValue = null;
					}
					else
					{
						// Indexing ValidValues works because Initialize added the items in the
						// same order.
						option.OptionValue = option.ValidValues[optionCombo.SelectedIndex];
					}
					break;
				case EditType.DateTime:
					try
					{
						if (optionText.Text == "yyyy-MM-dd HH:mm:ss.fff")
						{
							option.OptionValue = DateTime.MinValue;
						}
						else
						{
							// Input may omit milliseconds, seconds or the whole time part, and
							// surrounding whitespace is allowed. Date-only input yields midnight
							// of that day.
							option.OptionValue = DateTime.ParseExact(optionText.Text, new string[] {"yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"}, System.Globalization.DateTimeFormatInfo.CurrentInfo, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.NoCurrentDateDefault);
						}
					}
					catch
					{
						MessageBox.Show(this, "The value being edited is a date/time that must be specified in the format: yyyy-MM-dd HH:mm:ss.fff", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						// Cancelling keeps the dialog open so the user can correct the text.
						e.Cancel = true;
					}
					break;
			}
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void optionText_Enter(object sender, EventArgs e)
		{
			// Clears the placeholder pattern when the box gains focus, so the user types into an
			// empty field.
			if (editType == EditType.DateTime && optionText.Text == "yyyy-MM-dd HH:mm:ss.fff")
			{
				optionText.Text = string.Empty;
			}
		}

		private void optionText_Leave(object sender, EventArgs e)
		{
			// Restores the placeholder when left empty, so an empty date is saved as MinValue on
			// close.
			if (editType == EditType.DateTime && optionText.Text.Length == 0)
			{
				optionText.Text = "yyyy-MM-dd HH:mm:ss.fff";
			}
		}

		#endregion

		#region Nested types

		/// <summary>
		/// Chooses which editor is shown and how OnClosing converts its contents.
		/// </summary>
		enum EditType
		{
			Text,
			ValidValues,
			Integer,
			Decimal,
			DateTime
		}

		#endregion
	}
}
