using System.Drawing;
using System.Windows.Forms;
using Brareza.Profiling.Framework;

namespace Brareza.Profiling.UI.Controls.ConfigurationWizard
{
	/// <summary>
	/// First page of the configuration wizard (the import wizard's page with its own text), and the
	/// choice of showing the wizard when the Profiler starts (RegistrySettings.ShowWizardOnStartup,
	/// applied by the finish page).
	/// </summary>
	public class WelcomePage : ImportWizard.WelcomePage
	{
		private CheckBox startupCheck;

		public WelcomePage() : base("Brareza Profiler Configuration.",
			"This wizard will help you choose the data Brareza Profiler collects, its filters " +
				"and when profiling starts and stops.")
		{
			this.startupCheck = new CheckBox();
			this.startupCheck.Location = new Point(184, 248);
			this.startupCheck.Name = "startupCheck";
			this.startupCheck.Size = new Size(304, 24);
			this.startupCheck.TabIndex = 3;
			this.startupCheck.Text = "Show this wizard when Brareza Profiler starts.";
			this.Controls.Add(this.startupCheck);
			this.Controls.SetChildIndex(this.startupCheck, 0);
		}

		protected override void OnPageActive()
		{
			base.OnPageActive();
			startupCheck.Checked = Wizard.GetWizardDataBoolean("ShowWizardOnStartup", RegistrySettings.ShowWizardOnStartup);
		}

		protected override bool OnNextPage()
		{
			Wizard.SetWizardData("ShowWizardOnStartup", startupCheck.Checked);
			return base.OnNextPage();
		}
	}
}
