using System;
using System.Diagnostics;

namespace Brareza.Profiling
{
	/// <summary>
	/// The system's high-resolution counter: Ticks counts Frequency units a second.
	/// </summary>
	internal sealed class HighResolutionTimer
	{
		private HighResolutionTimer()
		{
		}

		public static long Ticks
		{
			get { return Stopwatch.GetTimestamp(); }
		}

		public static long Frequency
		{
			get { return Stopwatch.Frequency; }
		}
	}
}
