/*
 * Registers a variant of the SQL hot-spots report whose constructor sets ExcludePrefix to
 * "System.", so the inherited HotSpotsReport logic runs with methods in that namespace excluded.
 */
using System.Windows.Forms;
using AG = Brareza.Diagnostics;
using PM = Brareza.Profiling.MemoryProfiling;
using System.Data.SqlClient;
using Brareza.Profiling.MemoryProfiling;
using Brareza.Profiling.SqlProfiling;
using Brareza.Diagnostics.SourceGrid;
using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.Reporting
{
	[Report( @"SQL\Hot Spots (Excluding System.*)", ReportType.Database,
		"Attempts to locate code hot spots using SQL trace information. This report ignores any methods in the System namespace." )]
	public class HotSpotsNoSystemReport : HotSpotsReport
	{
		public HotSpotsNoSystemReport()
		{
			ExcludePrefix	= "System.";
		}
    }
}
