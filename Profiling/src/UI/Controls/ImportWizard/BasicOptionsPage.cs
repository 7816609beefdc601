/*
 * Import wizard page that takes a file through an open dialog or by typing, and offers a
 * fast-import option. OnNextPage checks that the file exists before writing the two shared values,
 * so the finish page never receives a missing path.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Controls.ImportWizard
{
	/// <summary>
	/// Chooses the buffer file to import; the finish page reads "FileName" and "FastImport".
	/// </summary>
	public class BasicOptionsPage : StandardWizardBasePage
	{
		private Label label1;
		private TextBox textBox1;
		private Label fileLabel;
		private TextBox fileNameBox;
		private Button browseButton;
		private CheckBox fastImportCheck;
		private Label label2;

		public BasicOptionsPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.textBox1 = new TextBox();
			this.fileLabel = new Label();
			this.fileNameBox = new TextBox();
			this.browseButton = new Button();
			this.fastImportCheck = new CheckBox();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.Text = "Import Options";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// textBox1
			// 
			this.textBox1.BackColor = SystemColors.Control;
			this.textBox1.BorderStyle = BorderStyle.None;
			this.textBox1.Location = new Point(16, 104);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new Size(464, 32);
			this.textBox1.TabStop = false;
			this.textBox1.Text = "Select a zero-impact data buffer, or a file written by the export wizard:";
			// 
			// fileLabel
			// 
			this.fileLabel.Location = new Point(16, 144);
			this.fileLabel.Name = "fileLabel";
			this.fileLabel.Size = new Size(64, 20);
			this.fileLabel.Text = "File name:";
			this.fileLabel.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// fileNameBox
			// 
			this.fileNameBox.Location = new Point(80, 144);
			this.fileNameBox.Name = "fileNameBox";
			this.fileNameBox.Size = new Size(312, 20);
			this.fileNameBox.TabIndex = 1;
			// 
			// browseButton
			// 
			this.browseButton.Location = new Point(400, 142);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new Size(80, 24);
			this.browseButton.TabIndex = 2;
			this.browseButton.Text = "&Browse...";
			this.browseButton.Click += new EventHandler(this.browseButton_Click);
			// 
			// fastImportCheck
			// 
			this.fastImportCheck.Location = new Point(32, 176);
			this.fastImportCheck.Name = "fastImportCheck";
			this.fastImportCheck.Size = new Size(448, 24);
			this.fastImportCheck.TabIndex = 3;
			this.fastImportCheck.Text = "Fast import (code and SQL data go straight to the database).";
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To start importing, click Next.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// BasicOptionsPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.fileLabel, this.fileNameBox,
				this.browseButton, this.fastImportCheck, this.label2 });
			this.Name = "BasicOptionsPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "Profiler data buffers (*.buffer;*.prfbuffer)|*.buffer;*.prfbuffer|All files (*.*)|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK)
					fileNameBox.Text = dialog.FileName;
			}
		}

		/// <summary>
		/// Stays on the page until the file exists.
		/// </summary>
		protected override bool OnNextPage()
		{
			string fileName = fileNameBox.Text.Trim();
			// A blank box trims to an empty string, which File.Exists reports as missing, so the
			// warning then shows empty quotes.
			if (!File.Exists(fileName))
			{
				MessageBox.Show(Wizard, "The file \"" + fileName + "\" does not exist.", "Import Data", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			// The same trimmed name that was checked is stored.
			Wizard.SetWizardData("FileName", fileName);
			Wizard.SetWizardData("FastImport", fastImportCheck.Checked);
			return base.OnNextPage();
		}
	}
}
