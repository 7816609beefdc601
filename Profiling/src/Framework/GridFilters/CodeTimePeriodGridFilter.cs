/*
 * Builds a SQL condition that keeps code trace rows whose running time overlaps a window between
 * StartTime and EndTime, with one dialect for Firebird and one for other stores. DateTime.MinValue
 * or MaxValue marks a bound as open, and that bound adds no condition, so with both open the
 * result is empty. Dates are written in invariant culture, so the literal does not depend on the
 * machine's locale.
 */
using System;
using System.Globalization;
using System.Text;

namespace Brareza.Profiling.Framework.GridFilters
{
	[GridFilterDetails("TimePeriod", "Show code events that overlap the time period between '?StartTime?' and '?EndTime?'.", GridFilterType.Code)]
	public class CodeTimePeriodGridFilter : GridFilter
	{
		#region Member Variables
		private DateTime startTime = DateTime.MinValue;
		private DateTime endTime = DateTime.MinValue;
		#endregion

		#region Constructor
		public CodeTimePeriodGridFilter()
		{
		}
		#endregion

		#region Public Methods
		public override string GetSqlWhereClause(Type dataStoreType)
		{
			if (dataStoreType == typeof(Brareza.Profiling.CodeProfiling.FbDataStoreCode))
			{
				StringBuilder sb = new StringBuilder();

				if (startTime != DateTime.MinValue && startTime != DateTime.MaxValue)
				{
					if (sb.Length > 0)
						sb.Append(" AND ");
                    // Excludes an event when a duration record with an empty SubOperation ends
                    // before the start bound. Dividing the milliseconds by 86400000 turns them
                    // into days for timestamp addition. For example, an event starting at 10:00:00
                    // that lasts 90000 ms ends at 10:01:30, so with a start bound of 10:01:00 it
                    // is kept.
                    sb.Append("((select count(*) from Prf_CodeDurationTrace d where d.EntryID=Trace.EntryID and SubOperation='' and (Trace.StartTime + (d.Duration / 86400000)) < '");
                    sb.Append(startTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
					sb.Append("')=0)");
				}

                // An event overlaps the window only if it starts no later than the end bound.
                if (endTime != DateTime.MinValue && endTime != DateTime.MaxValue)
				{
					if (sb.Length > 0)
						sb.Append(" AND ");

                    sb.Append("Trace.StartTime <= '");
                    sb.Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
					sb.Append("'");
				}

				return sb.ToString();
			}
			else
			{
				StringBuilder sb = new StringBuilder();

				if (startTime != DateTime.MinValue && startTime != DateTime.MaxValue)
				{
					if (sb.Length > 0)
						sb.Append(" AND ");

					// Same start-bound rule as the Firebird branch, with DATEADD adding the
					// milliseconds directly.
					sb.Append("NOT EXISTS(SELECT TOP 1 d.Duration FROM dbo.Prf_CodeDurationTrace d WHERE d.EntryID=Trace.EntryID AND SubOperation='' AND DATEADD(ms, d.Duration, Trace.StartTime) < '");
                    sb.Append(startTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
					sb.Append("')");
				}

                if (endTime != DateTime.MinValue && endTime != DateTime.MaxValue)
				{
					if (sb.Length > 0)
						sb.Append(" AND ");

                    sb.Append("Trace.StartTime <= '");
                    sb.Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
					sb.Append("'");
				}

				return sb.ToString();
			}
		}
		#endregion

		#region Properties
		[GridFilterOption("StartTime")]
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		[GridFilterOption("EndTime")]
		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}
		#endregion

		#region Virtual Methods
		/// <summary>
		/// Open bounds are shown as words instead of an extreme date; set bounds fall through to
		/// the base formatting.
		/// </summary>
		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			switch (optionName)
			{
				case "StartTime":
					if (startTime == DateTime.MinValue || startTime == DateTime.MaxValue)
						return "(minimum)";
					break;
				case "EndTime":
					if (endTime == DateTime.MinValue || endTime == DateTime.MaxValue)
						return "(maximum)";
					break;
			}

			return base.GetDescriptionOptionValue(options, optionName);
		}
		#endregion
	}
}
