using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// The GC twin of CodeAdvancedGridFilter: a custom WHERE clause over the GC messages.
	/// </summary>
	[GridFilterDetailsAttribute("Advanced", "Show GC messages that match a custom SQL WHERE clause.", GridFilterType.GC)]
	public class GCAdvancedGridFilter : GridFilter
	{
		private string whereClause;


		public GCAdvancedGridFilter()
		{
		}


		[GridFilterOptionAttribute("WhereClause")]
		public string WhereClause
		{
			get { return this.whereClause; }
			set { this.whereClause = value; }
		}


		public override string GetSqlWhereClause(Type dataStoreType)
		{
			if (this.whereClause == null)
				return string.Empty;
			else
				return this.whereClause;
		}
	}
}
