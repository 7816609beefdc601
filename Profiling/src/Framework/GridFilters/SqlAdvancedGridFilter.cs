using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// The SQL twin of CodeAdvancedGridFilter: a custom WHERE clause over the SQL trace.
	/// </summary>
	[GridFilterDetailsAttribute("Advanced", "Show SQL events that match a custom SQL WHERE clause.", GridFilterType.Sql)]
	public class SqlAdvancedGridFilter : GridFilter
	{
		private string whereClause;


		public SqlAdvancedGridFilter()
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
