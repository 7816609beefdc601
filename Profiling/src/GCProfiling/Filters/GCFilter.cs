/*
 * Base class for filters over GC profiling data. IsMatch checks the runtime type of the data in a
 * fixed order, SendEvent then ReceiveEvent then CombinedGCProfilingEvent, and hands the data to
 * the matching protected hook. Every hook, and any other data type, returns Passthrough by
 * default, so subclasses override only the hooks they need.
 */
using System;

using Brareza.Profiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.GCProfiling;


namespace Brareza.Profiling.GCProfiling.Filters
{
	[Serializable]
	public abstract class GCFilter : IFilter
	{
		public	GCFilter()
		{
		}

        protected virtual FilterMatch IsMatchSendEvent(SendEvent data)
        {
            return FilterMatch.Passthrough;
        }

        protected virtual FilterMatch IsMatchReceiveEvent(ReceiveEvent data)
        {
            return FilterMatch.Passthrough;
        }

        protected virtual FilterMatch IsMatchCombinedEvent(CombinedGCProfilingEvent data)
        {
            return FilterMatch.Passthrough;
        }

        /// <summary>
        /// If an object is of more than one of the checked types, the first check that matches
        /// decides which hook runs.
        /// </summary>
        public virtual FilterMatch IsMatch(ProfilerData data)
        {
            var sdata = data as SendEvent;
            if ( sdata != null )
            {
                return this.IsMatchSendEvent(sdata);
            }

            var rdata = data as ReceiveEvent;
            if (rdata != null)
            {
                return this.IsMatchReceiveEvent( rdata );
            }

            var cdata = data as CombinedGCProfilingEvent;
            if (cdata != null)
            {
                return this.IsMatchCombinedEvent(cdata);
            }

            return FilterMatch.Passthrough;
        }

	}
}
