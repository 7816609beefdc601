/*
 * Priority selection flags built from the LogOptions values, so a filter can be any combination of
 * the five priorities.
 */
using System;

namespace Brareza.LogViewer
{
	[Flags]
	public enum PriorityFilter
	{
		/// <summary>
		/// All sets every priority bit: 1 | 2 | 4 | 8 | 16 = 31.
		/// </summary>
		All = LogOptions.Errors | LogOptions.Warnings | LogOptions.Informational | LogOptions.Trace | LogOptions.Verbose,
		None = 0,
		Errors = LogOptions.Errors,
		Warnings = LogOptions.Warnings,
		Informational = LogOptions.Informational,
		Trace = LogOptions.Trace,
		Verbose = LogOptions.Verbose,
	}
}
