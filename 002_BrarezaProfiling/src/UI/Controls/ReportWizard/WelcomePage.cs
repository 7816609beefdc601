using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Controls.ReportWizard
{
	/// <summary>
	/// First page of the report wizard: static text only.
	/// </summary>
	public class WelcomePage : WelcomeWizardBasePage
	{
		private Label label1;
		private Label label2;
		private TextBox welcomeText;

		public WelcomePage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.welcomeText = new TextBox();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(184, 16);
			this.label1.Name = "label1";
			this.label1.Size = new Size(304, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Brareza Profiler Report Wizard.";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// welcomeText
			// 
			this.welcomeText.BackColor = SystemColors.Window;
			this.welcomeText.BorderStyle = BorderStyle.None;
			this.welcomeText.Location = new Point(184, 56);
			this.welcomeText.Multiline = true;
			this.welcomeText.Name = "welcomeText";
			this.welcomeText.ReadOnly = true;
			this.welcomeText.Size = new Size(304, 144);
			this.welcomeText.TabIndex = 1;
			this.welcomeText.TabStop = false;
			this.welcomeText.Text = "This wizard will help you choose a report and run it over the data collected by " +
				"Brareza Profiler.";
			// 
			// label2
			// 
			this.label2.Location = new Point(184, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(304, 23);
			this.label2.TabIndex = 2;
			this.label2.Text = "To continue, click Next.";
			this.label2.TextAlign = ContentAlignment.BottomLeft;
			// 
			// WelcomePage
			// 
			this.Controls.Add(this.label1);
			this.Controls.Add(this.welcomeText);
			this.Controls.Add(this.label2);
			this.Name = "WelcomePage";
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.welcomeText, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.ResumeLayout(false);
		}
	}
}
