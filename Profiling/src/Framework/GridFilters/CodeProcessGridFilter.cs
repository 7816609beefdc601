/*
 * Builds a SQL WHERE fragment that limits code events to a process name, a thread ID, or both. An
 * empty name or a negative ID means no limit, and the description then shows "(any)".
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;

namespace Brareza.Profiling.Framework.GridFilters {
	[GridFilterDetails("Process", "Show code events from thread ?ThreadID? of the process '?Process?'.", GridFilterType.Code)]
	public class CodeProcessGridFilter : GridFilter {
		private string process;
		private int threadID = -1;

		public CodeProcessGridFilter() {
		}

		public override string GetSqlWhereClause(Type dataStoreType) {
			StringBuilder sb = new StringBuilder();

			// Single quotes are doubled, so the name a'b with ThreadID 7 gives
			// Trace.ProcessName='a''b' AND Trace.ThreadID=7. With neither option set, the result
			// is an empty string.
			if (process != null && process.Length > 0) {
				if (sb.Length > 0) sb.Append(" AND ");
				sb.Append("Trace.ProcessName='");
				sb.Append(process.Replace("'", "''"));
				sb.Append("'");
			}

			if (threadID >= 0) {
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
