namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// Called from the report's thread; a null status keeps the previous one.
	/// </summary>
	public delegate void ReportProgressCallback( ReportHandle handle, string status, int percent );
}
