/*
 * Restricts code events to one thread ID. A negative ID, such as the default -1, means no
 * restriction, both in the SQL clause and in the description text.
 */
using System;

using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.Framework.GridFilters
{
	[GridFilterDetails("ThreadID", "Show code events from the thread '%ThreadID%'.", GridFilterType.Code)]
	public class CodeThreadIDGridFilter: GridFilter
	{
		private int threadID = -1;

		public CodeThreadIDGridFilter()
		{
		}

		public override string GetSqlWhereClause(Type dataStoreType)
		{
			// A negative ID produces an empty clause, so no thread condition is generated.
			if(this.threadID < 0) return string.Empty;

			return "Trace.ThreadID=" + this.threadID;
		}

		[GridFilterOption("ThreadID")]
		public int ThreadID
		{
			get { return this.threadID; }
			set { this.threadID = value; }
		}

		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			switch(optionName)
			{
				case "ThreadID":
					// A negative ID is shown as "(any)" instead of -1. Every other case falls back
					// to the base formatting.
					if(this.threadID < 0) return "(any)";
					break;
			}

			return base.GetDescriptionOptionValue (options, optionName);
		}
	}
}
