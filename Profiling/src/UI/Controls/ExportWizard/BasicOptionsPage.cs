/*
 * Export wizard page with three store checkboxes, a target file name with a save dialog, and a
 * compression option. Nothing is written to shared wizard data until Next passes the check in
 * OnNextPage; a failed check leaves earlier values untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Controls.ExportWizard
{
	/// <summary>
	/// Chooses the stores to export and the file; the finish page reads "ExportCode", "ExportSQL",
	/// "ExportGC", "FileName" and "Compressed".
	/// </summary>
	public class BasicOptionsPage : StandardWizardBasePage
	{
		private Label label1;
		private TextBox textBox1;
		private CheckBox codeCheck;
		private CheckBox sqlCheck;
		private CheckBox gcCheck;
		private Label fileLabel;
		private TextBox fileNameBox;
		private Button browseButton;
		private CheckBox compressedCheck;
		private Label label2;

		public BasicOptionsPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.textBox1 = new TextBox();
			this.codeCheck = new CheckBox();
			this.sqlCheck = new CheckBox();
			this.gcCheck = new CheckBox();
			this.fileLabel = new Label();
			this.fileNameBox = new TextBox();
			this.browseButton = new Button();
			this.compressedCheck = new CheckBox();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Export Options";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// textBox1
			// 
			this.textBox1.BackColor = SystemColors.Control;
			this.textBox1.BorderStyle = BorderStyle.None;
			this.textBox1.Location = new Point(16, 100);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new Size(464, 20);
			this.textBox1.TabStop = false;
			this.textBox1.Text = "Select the data to export and the file to write it to:";
			// 
			// codeCheck
			// 
			this.codeCheck.Checked = true;
			this.codeCheck.Location = new Point(32, 124);
			this.codeCheck.Name = "codeCheck";
			this.codeCheck.Size = new Size(448, 22);
			this.codeCheck.TabIndex = 1;
			this.codeCheck.Text = "Code timings.";
			// 
			// sqlCheck
			// 
			this.sqlCheck.Checked = true;
			this.sqlCheck.Location = new Point(32, 146);
			this.sqlCheck.Name = "sqlCheck";
			this.sqlCheck.Size = new Size(448, 22);
			this.sqlCheck.TabIndex = 2;
			this.sqlCheck.Text = "SQL query data.";
			// 
			// gcCheck
			// 
			this.gcCheck.Checked = true;
			this.gcCheck.Location = new Point(32, 168);
			this.gcCheck.Name = "gcCheck";
			this.gcCheck.Size = new Size(448, 22);
			this.gcCheck.TabIndex = 3;
			this.gcCheck.Text = "Group communication messages.";
			// 
			// fileLabel
			// 
			this.fileLabel.Location = new Point(16, 200);
			this.fileLabel.Name = "fileLabel";
			this.fileLabel.Size = new Size(64, 20);
			this.fileLabel.Text = "File name:";
			this.fileLabel.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// fileNameBox
			// 
			this.fileNameBox.Location = new Point(80, 200);
			this.fileNameBox.Name = "fileNameBox";
			this.fileNameBox.Size = new Size(312, 20);
			this.fileNameBox.TabIndex = 4;
			this.fileNameBox.Text = "ProfilingData.buffer";
			// 
			// browseButton
			// 
			this.browseButton.Location = new Point(400, 198);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new Size(80, 24);
			this.browseButton.TabIndex = 5;
			this.browseButton.Text = "&Browse...";
			this.browseButton.Click += new EventHandler(this.browseButton_Click);
			// 
			// compressedCheck
			// 
			this.compressedCheck.Checked = true;
			this.compressedCheck.Location = new Point(32, 228);
			this.compressedCheck.Name = "compressedCheck";
			this.compressedCheck.Size = new Size(448, 22);
			this.compressedCheck.TabIndex = 6;
			this.compressedCheck.Text = "Compressed.";
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To continue, click Next.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// BasicOptionsPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.codeCheck, this.sqlCheck, this.gcCheck,
				this.fileLabel, this.fileNameBox, this.browseButton, this.compressedCheck, this.label2 });
			this.Name = "BasicOptionsPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			// The dialog opens on the name already typed, so Browse starts from the default
			// ProfilingData.buffer; Cancel keeps the text as it was.
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.Filter = "Profiler data buffers (*.buffer;*.prfbuffer)|*.buffer;*.prfbuffer|All files (*.*)|*.*";
				dialog.FileName = fileNameBox.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					fileNameBox.Text = dialog.FileName;
			}
		}

		/// <summary>
		/// Stays on the page until a store and a file name are given.
		/// </summary>
		protected override bool OnNextPage()
		{
			// && binds tighter than ||, so this reads as: no store ticked, or a blank name; a name
			// of only spaces counts as blank.
			if (!codeCheck.Checked && !sqlCheck.Checked && !gcCheck.Checked || fileNameBox.Text.Trim().Length == 0)
			{
				MessageBox.Show(Wizard, "Select the data to export and a file name.", "Export Data", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			Wizard.SetWizardData("ExportCode", codeCheck.Checked);
			Wizard.SetWizardData("ExportSQL", sqlCheck.Checked);
			Wizard.SetWizardData("ExportGC", gcCheck.Checked);
			// The trimmed name is stored, so surrounding spaces never reach the finish page.
			Wizard.SetWizardData("FileName", fileNameBox.Text.Trim());
			Wizard.SetWizardData("Compressed", compressedCheck.Checked);
			return base.OnNextPage();
		}
	}
}
