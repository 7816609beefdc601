namespace Brareza.Profiling.Reporting
{
	/// <summary>The kind of source a report reads.</summary>
	public enum ReportType
	{
		Custom,
		Database,
		DataSet
	}
}
