/*
 * Limits SQL events to one thread: ThreadID 12 gives Trace.ThreadID=12, while the default of -1
 * gives an empty clause and the description "(any)".
 */
using System;
using System.Windows.Forms;

namespace Brareza.Profiling.Framework.GridFilters {
	[GridFilterDetails("ThreadID", "Show SQL events from the thread '?ThreadID?'.", GridFilterType.Sql)]
	public class SqlThreadIDGridFilter : GridFilter {
		private int threadID = -1;

		public SqlThreadIDGridFilter() {
		}

		public override string GetSqlWhereClause(Type dataStoreType) {
			if (threadID < 0) return string.Empty;

			return "Trace.ThreadID=" + threadID;
		}

		[GridFilterOption("ThreadID")]
		public int ThreadID {
			get { return threadID; }
			set { threadID = value; }
		}

		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName) {
			switch (optionName) {
				case "ThreadID" :
					// Other option names, and a set thread ID, fall through to the base class
					// formatting.
					if (threadID < 0) return "(any)";
					break;
			}
			return base.GetDescriptionOptionValue(options, optionName);
		}
	}
}
