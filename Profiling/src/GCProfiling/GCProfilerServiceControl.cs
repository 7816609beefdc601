/*
 * Controls the GC profiler service through a fixed local TCP remoting endpoint on port 8256;
 * Default is a shared instance.
 */
using Brareza.Profiling;

namespace Brareza.Profiling.GCProfiling
{
	public class GCProfilerServiceControl: ProfilerServiceControl
	{
		public static readonly GCProfilerServiceControl Default = new GCProfilerServiceControl();

		public GCProfilerServiceControl(): base("tcp://localhost:8256/GCProfilerService") { }
	}
}
