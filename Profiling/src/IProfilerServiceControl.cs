/*
 * Lifecycle commands for a profiler service: start, stop, shut down and wait.
 */
namespace Brareza.Profiling
{
	public interface IProfilerServiceControl
	{
		void Start();
		void Stop();
		void Shutdown();
		void Wait();
	}
}
