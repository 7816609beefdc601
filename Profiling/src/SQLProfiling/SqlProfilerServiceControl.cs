using Brareza.Profiling;

namespace Brareza.Profiling.SQLProfiling
{
	public class SqlProfilerServiceControl : ProfilerServiceControl
	{
		/// <summary>
		/// Shared instance aimed at the local SQL profiler service endpoint, on the code service's channel.
		/// </summary>
		public static readonly SqlProfilerServiceControl Default = new SqlProfilerServiceControl();

		public SqlProfilerServiceControl() : base("tcp://localhost:8255/SqlProfilerService")
		{
		}
	}
}
