namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// The kinds of SQL event; the values are the record tags of the SQL buffer.
	/// </summary>
	public enum SqlProfilerDataType
	{
		/// <summary>
		/// A command began executing (and the combined event of a finished command).
		/// </summary>
		ExecuteEvent = 0,

		/// <summary>
		/// A command finished.
		/// </summary>
		EndEvent = 1
	}
}
