namespace Brareza.Profiling.Reporting
{
	/// <summary>Identifies one run of a report.</summary>
	public class ReportHandle
	{
		private IReport report;

		protected ReportHandle( IReport report )
		{
			this.report = report;
		}

		public IReport Report
		{
			get { return this.report; }
		}
	}
}
