using System;
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// A report that runs asynchronously: BeginRun starts it, IsComplete polls it, EndRun finishes
	/// (or stops) it and GetError gives the exception it ended with.
	/// </summary>
	public interface IReport
	{
		string Name { get; }

		ReportHandle BeginRun( IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback );

		bool IsComplete( ReportHandle handle );

		void EndRun( ReportHandle handle );

		Exception GetError( ReportHandle handle );
	}
}
