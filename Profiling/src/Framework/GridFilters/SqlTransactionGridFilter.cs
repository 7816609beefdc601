/*
 * Filters SQL grid events by transaction ID: the Transaction option becomes a condition on
 * Trace.TransactionID, and the grid description shows "(any)" when no transaction is set.
 */
using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	[GridFilterDetails("Transaction", "Show SQL events from the transaction '?Transaction?'.", GridFilterType.Sql)]
	public class SqlTransactionGridFilter : GridFilter
	{
		public SqlTransactionGridFilter()
		{ }

		public override string GetSqlWhereClause(System.Type dataStoreType)
		{
			// A null or empty transaction yields no condition, so the filter matches every row.
			if (this.transaction == null || this.transaction.Length == 0)
				return String.Empty;

			// Single quotes are doubled to keep the value inside the SQL string literal, so a'b
			// becomes 'a''b'.
			return "Trace.TransactionID='" + this.transaction.Replace("'", "''") + "'";
		}

		[GridFilterOption("Transaction")]
		public string Transaction
		{
			get { return transaction; }
			set { transaction = value; }
		}
		private string transaction;

		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			switch (optionName)
			{
				case "Transaction":
					if (this.transaction == null || this.transaction.Length == 0)
						return "(any)";
					// A non-empty value falls through to the base formatting.
					break;
			}

			return base.GetDescriptionOptionValue(options, optionName);
		}


	}
}
