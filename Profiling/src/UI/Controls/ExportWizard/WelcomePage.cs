namespace Brareza.Profiling.UI.Controls.ExportWizard
{
	/// <summary>
	/// First page of the export wizard: the import wizard's page with the export's text.
	/// </summary>
	public class WelcomePage : ImportWizard.WelcomePage
	{
		public WelcomePage() : base("Brareza Profiler Data Export.",
			"This wizard will help you export the data collected by Brareza Profiler to a data " +
				"buffer file, which the import wizard reads back.")
		{
		}
	}
}
