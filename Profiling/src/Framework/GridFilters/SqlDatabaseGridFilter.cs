/*
 * Builds the SQL condition that keeps only trace rows from one database name, and shows "(any)" in
 * the filter description when no name is set.
 */
using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	[GridFilterDetailsAttribute("Database", "Show SQL events from the database '?Database?'.", GridFilterType.Sql)]
	public class SqlDatabaseGridFilter : GridFilter
	{
		string database;

		public SqlDatabaseGridFilter()
		{
		}

		public override string GetSqlWhereClause(Type dataStoreType)
		{
			if (database == null || database.Length == 0)
				return string.Empty;

			// Single quotes are doubled so the name stays one SQL string literal: ab'c becomes
			// Trace.DatabaseName='ab''c'.
			return "Trace.DatabaseName='" + database.Replace("'", "''") + "'";
		}

		[GridFilterOptionAttribute("Database")]
		public string Database
		{
			get { return database; }
			set { database = value; }
		}

		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			string s;
			switch ((s = optionName))
			{
				case "Database":
					if (database == null || database.Length == 0)
						return "(any)";
					break;
			}
			return base.GetDescriptionOptionValue (options, optionName);
		}
	}
}
