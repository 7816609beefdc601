/*
 * Builds a SQL condition from up to two options, process name and thread id, joined by AND. Either
 * option, when unset, is described as "(any)".
 */
using System;
using System.Text;

namespace Brareza.Profiling.Framework.GridFilters {
	/// <summary>
	/// The SQL twin of CodeProcessGridFilter; an unset process (null or empty) or thread (-1) adds
	/// no condition.
	/// </summary>
	[GridFilterDetails("Process", "Show SQL events from thread ?ThreadID? of the process '?Process?'.", GridFilterType.Sql)]
	public class SqlProcessGridFilter : GridFilter {
		private string process;
		/// <summary>
		/// -1 means any thread; 0 and above filter on that thread.
		/// </summary>
		private int threadID = -1;

		public SqlProcessGridFilter() {
		}

		public override string GetSqlWhereClause(Type dataStoreType) {
			StringBuilder sb = new StringBuilder();

			if (process != null && process.Length > 0) {
				sb.Append("Trace.ProcessName='");
				sb.Append(process.Replace("'", "''"));
				sb.Append("'");
			}

			if (threadID >= 0) {
				// AND is added only when a process condition came first. Process app and thread 12
				// give Trace.ProcessName='app' AND Trace.ThreadID=12; the thread alone gives
				// Trace.ThreadID=12.
				if (sb.Length > 0) sb.Append(" AND ");
				sb.Append("Trace.ThreadID=");
				sb.Append(threadID);
			}

			return sb.ToString();
		}

		[GridFilterOption("Process")]
		public string Process {
			get { return process; }
			set { process = value; }
		}

		[GridFilterOption("ThreadID")]
		public int ThreadID {
			get { return threadID; }
			set { threadID = value; }
		}

		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName) {
			switch (optionName) {
				case "Process" :
					if (process == null || process.Length == 0)
						return "(any)";
					break;
				case "ThreadID" :
					if (threadID < 0)
						return "(any)";
					break;
			}
			return base.GetDescriptionOptionValue(options, optionName);
		}
	}
}
