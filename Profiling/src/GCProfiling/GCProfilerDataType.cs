namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// The kinds of group-communication event.
	/// </summary>
	public enum GCProfilerDataType
	{
		Send,
		Receive,
		Combined
	}
}
