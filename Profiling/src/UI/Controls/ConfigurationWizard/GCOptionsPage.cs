/*
 * One wizard page with a single checkbox; its state reaches the rest of the wizard only through
 * the shared wizard data written on Next.
 */
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Controls.ConfigurationWizard
{
	/// <summary>
	/// Chooses whether group communication messages are collected too; stored under "TraceGC".
	/// </summary>
	public class GCOptionsPage : StandardWizardBasePage
	{
		private Label label1;
		private TextBox textBox1;
		private CheckBox gcCheck;
		private Label label2;

		public GCOptionsPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.textBox1 = new TextBox();
			this.gcCheck = new CheckBox();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.Text = "Group Communication Options";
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
			this.textBox1.Text = "Brareza Profiler can also collect the messages your processes send and receive " +
				"through group communication channels.";
			// 
			// gcCheck
			// 
			this.gcCheck.Location = new Point(32, 144);
			this.gcCheck.Name = "gcCheck";
			this.gcCheck.Size = new Size(448, 24);
			this.gcCheck.TabIndex = 0;
			this.gcCheck.Text = "Collect group communication messages.";
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To continue, click Next.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// GCOptionsPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.gcCheck, this.label2 });
			this.Name = "GCOptionsPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		protected override bool OnNextPage()
		{
			// Stored as a bool, false unless the box was ticked, and written before the base call
			// moves on.
			Wizard.SetWizardData("TraceGC", gcCheck.Checked);
			return base.OnNextPage();
		}
	}
}
