/*
 * Counts items reported through Notify and, every five seconds on a timer callback, turns the
 * count since the last reset into a rate in items per second. Each computed rate is stored for
 * Rate and, while tracing is enabled, written to Trace.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Brareza.Profiling
{
	internal class RateTracker
	{
		private const int Interval = 5 * 1000;

		private Timer traceTimer;
		private  string name;
		private volatile int counter;
		private volatile bool traceEnabled = true;
		private long startTicks;
		private double rate;
		private bool isIdle = true;

		public RateTracker( Type type )
			: this( type.Name )
		{
		}

		public RateTracker( string name )
		{
			this.name = name;
			// The timer first fires after Interval milliseconds and then repeats every Interval.
			traceTimer = new Timer( TraceTimerCallback, null, Interval, Interval );

			Reset();
		}

		private void TraceTimerCallback( object state )
		{
			TraceRate();
		}

		public string Name
		{
			get
			{
				return name;
			}
		}

		public void Reset()
		{
			lock( this )
			{
				counter = 0;
				startTicks = HighResolutionTimer.Ticks;
			}
		}

		public void Notify( int count )
		{
			counter += count;
		}

		private void TraceRate()
		{
			int	traceCounter		= counter;
			long currentTicks	= HighResolutionTimer.Ticks;
			int traceRate;

			lock( this )
			{
				// Dividing ticks by Frequency gives seconds; e.g. 1000 items over 2 × Frequency
				// ticks gives a rate of 500 items/sec.
				rate = (double)traceCounter / (currentTicks - startTicks) * HighResolutionTimer.Frequency;
			}

			counter = 0;
			startTicks = currentTicks;

			if( traceEnabled )
			{
				traceRate = (int)Math.Round( rate, 0 );
				// A zero rate is written once after activity and then suppressed until a non-zero
				// rate appears again.
				if( traceRate > 0 || !isIdle )
				{
					Trace.WriteLine( name + ": " + traceRate + " items/sec." );
					isIdle = traceRate == 0;
				}
			}
		}

		public bool TraceEnabled
		{
			get
			{
				return traceEnabled;
			}
			set
			{
				traceEnabled = value;
			}
		}

		public double Rate
		{
			get
			{
				double result;

				lock( this )
				{
					result = rate;
				}

				return result;
			}
		}
	}
}
