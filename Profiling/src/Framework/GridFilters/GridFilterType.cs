/*
 * Lists the three kinds of grid filter: code, SQL and GC.
 */
namespace Brareza.Profiling.Framework.GridFilters
{
	using System;
	
	public enum GridFilterType
	{
		Code,
		Sql,
		GC,
	}
}
