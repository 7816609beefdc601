/*
 * A filter sorts one profiling record into Allow, Deny or Passthrough.
 */
namespace Brareza.Profiling
{
	public interface IFilter
	{
		FilterMatch IsMatch(ProfilerData data);
	}
}
