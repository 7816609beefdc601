/*
 * Builds a wizard window with six configuration pages: welcome, basic, GC, advanced, scheduling
 * options and finish. The constructor first runs designer setup, which names the inherited buttons
 * and panel and sets the window's size, icon and title. It then passes each page to the base form.
 * Disposal releases the designer container before calling the base form.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Forms
{
	public class ConfigurationWizardForm : Brareza.Diagnostics.UI.Forms.WizardBaseForm
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ConfigurationWizardForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Pages are handed to the base form after designer setup, in the order written here.
			base.AddWizardPage(new Brareza.Profiling.UI.Controls.ConfigurationWizard.WelcomePage());

			base.AddWizardPage(new Brareza.Profiling.UI.Controls.ConfigurationWizard.BasicOptionsPage());

			base.AddWizardPage(new Brareza.Profiling.UI.Controls.ConfigurationWizard.GCOptionsPage());

			base.AddWizardPage(new Brareza.Profiling.UI.Controls.ConfigurationWizard.AdvancedOptionsPage());

			base.AddWizardPage(new Brareza.Profiling.UI.Controls.ConfigurationWizard.SchedulingOptionsPage());

			base.AddWizardPage(new Brareza.Profiling.UI.Controls.ConfigurationWizard.FinishPage());
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The designer container is released only on explicit disposal, not on the finalizer
			// path.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// Base disposal runs whether disposing is true or false.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ConfigurationWizardForm));
			this.SuspendLayout();
			// 
			// btnNext
			// 
			this.btnNext.Name = "btnNext";
			// 
			// btnCancel
			// 
			this.btnCancel.Name = "btnCancel";
			// 
			// btnBack
			// 
			this.btnBack.Name = "btnBack";
			// 
			// pnlWizard
			// 
			this.pnlWizard.Name = "pnlWizard";
			// 
			// ConfigurationWizardForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(497, 360);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ConfigurationWizardForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Profiler Wizard";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
