namespace Brareza.Profiling.UI.Controls.ReportWizard
{
	/// <summary>
	/// First page of the report wizard: the import wizard's page with the report wizard's text.
	/// </summary>
	public class WelcomePage : ImportWizard.WelcomePage
	{
		public WelcomePage() : base("Brareza Profiler Report Wizard.",
			"This wizard will help you choose a report and run it over the data collected by " +
				"Brareza Profiler.")
		{
		}
	}
}
