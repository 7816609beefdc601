namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// The record tags of a GC buffer.
	/// </summary>
	public enum SecurityProfilerDataType
	{
		Send = 1,
		Receive = 2
	}
}
