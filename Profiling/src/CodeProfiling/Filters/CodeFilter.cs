/*
 * Routes each profiler data item to a match hook chosen by its runtime type, so start, stop and
 * combined events each get their own overridable method. Every hook answers Passthrough unless a
 * subclass overrides it, so a derived filter implements only the event kinds it cares about.
 */
using System;
using Brareza.Profiling;

namespace Brareza.Profiling.CodeProfiling.Filters
{
	[Serializable]
	public abstract class CodeFilter : IFilter
	{
		public CodeFilter()
		{
		}

		protected virtual FilterMatch IsMatchStartEvent(StartProfilingEvent data)
		{
			return FilterMatch.Passthrough;
		}

		protected virtual FilterMatch IsMatchStopEvent(StopProfilingEvent data)
		{
			return FilterMatch.Passthrough;
		}

		protected virtual FilterMatch IsMatchCombinedEvent(CombinedCodeProfilingEvent data)
		{
			return FilterMatch.Passthrough;
		}

		public virtual FilterMatch IsMatch(ProfilerData data)
		{
			StartProfilingEvent startEvent = data as StartProfilingEvent;
			if(startEvent != null)
				return IsMatchStartEvent(startEvent);

			StopProfilingEvent stopEvent = data as StopProfilingEvent;
			if(stopEvent != null)
				return IsMatchStopEvent(stopEvent);

			CombinedCodeProfilingEvent combinedEvent = data as CombinedCodeProfilingEvent;
			if(combinedEvent != null)
				return IsMatchCombinedEvent(combinedEvent);

			// Data that is none of the three event types is never filtered here, even in
			// subclasses, unless IsMatch itself is overridden.
			return FilterMatch.Passthrough;
		}
	}
}
