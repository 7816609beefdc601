namespace Brareza.Profiling
{
	using System;
	
	public enum CloUIControlType
	{
		/// <summary>No action. Dialog will be displayed.</summary>
		None = 0,

		/// <summary>Skip the dialog and take the Default action.</summary>
		Skip = 1,

		/// <summary>Skip the dialog and take the OK action.</summary>
		OK = 2,

		/// <summary>Skip the dialog and take the Yes action.</summary>
		Yes = 3,

		/// <summary>Skip the dialog and take the No action.</summary>
		No = 4,

		/// <summary>Skip the dialog and take the Cancel action.</summary>
		Cancel = 5,

		/// <summary>Skip the dialog and take the "Always" action.</summary>
		Always = 6,
	}

	/// <summary>
	/// Values are explicit, so reordering members does not change any number.
	/// </summary>
	public enum CloRemoteCommandType
	{
		None = 0,
		Start = 1,
		Stop = 2,
		Shutdown = 3,
		Wait = 4,
		ShutdownWait = 5,
	}

	/// <summary>
	/// Combined modes such as BothPlusGC are distinct values, not flags. They cannot be built by
	/// OR-ing Both and GC.
	/// </summary>
	public enum CloTraceType
	{
		None = 0,

		Sql = 1,
		Code = 2,
		Partial = 3,
		PartialErrors = 4,
		Both = 5,
		PerformanceCounters = 6,
		GC = 7,
		BothPlusGC = 8,
		PartialPlusGC = 9,
		PartialErrorsPlusGC = 10

	}
}
