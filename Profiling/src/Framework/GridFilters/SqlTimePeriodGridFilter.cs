using System;
using System.Globalization;
using System.Text;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// Filter SQL events that take place within the given time period.
	/// </summary>
	[Brareza.Profiling.Framework.GridFilters.GridFilterDetailsAttribute("TimePeriod", "Show SQL events that overlap the time period between '?StartTime?' and '?EndTime?'.", Brareza.Profiling.Framework.GridFilters.GridFilterType.Sql)]
	public class SqlTimePeriodGridFilter : Brareza.Profiling.Framework.GridFilters.GridFilter
	{
		/// <summary>
		/// MinValue and MaxValue both mean "no bound": GetSqlWhereClause adds no condition for
		/// either, and the description shows them as "(minimum)" or "(maximum)".
		/// </summary>
		private DateTime startTime = DateTime.MinValue;
		private DateTime endTime = DateTime.MinValue;

		public SqlTimePeriodGridFilter() : base()
		{
		}

		/// <summary>
		/// Builds up and returns a SQL where clause that represents a query to filter/search a grid's entries.
		/// </summary>
		/// <returns>The SQL where clause for the current filter state.</returns>
		public override string GetSqlWhereClause(System.Type dataStoreType)
		{
			StringBuilder sbClause;
			// Firebird has no DATEADD(ms, ...) form here, so the duration is added as a fraction
			// of a day instead. Any other store type gets the DATEADD branch below.
			if(dataStoreType == typeof(Brareza.Profiling.SQLProfiling.FbDataStoreSql))
			{
				sbClause = new StringBuilder();
				/* Event Start in range */
				if(startTime != DateTime.MinValue && startTime != DateTime.MaxValue)
				{
					if(sbClause.Length > 0) { sbClause.Append(" AND "); }
					// Firebird timestamp arithmetic counts in days, so milliseconds are divided by
					// 86400000 (ms per day). For example, 43200000 ms adds 0.5 day. An event
					// overlaps when its end is at or after the chosen start.
					sbClause.Append("(Trace.StartTime + (Trace.Duration / 86400000)) >= '");
					// The fixed invariant pattern with milliseconds keeps the literal independent
					// of the user's culture and precise enough to match the DATEADD(ms)
					// comparison.
					sbClause.Append(startTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
					sbClause.Append("'");
				}

				/* Event End in range */
				if(endTime != DateTime.MinValue && endTime != DateTime.MaxValue)
				{
					if(sbClause.Length > 0) { sbClause.Append(" AND "); }
					// Only the event's start is tested against the end bound. Together with the
					// end-after-start test above, this gives an overlap test rather than
					// containment.
					sbClause.Append("Trace.StartTime <= '");
					sbClause.Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
					sbClause.Append("'");
				}

				// With both bounds unset this returns an empty string, meaning no filter.
				return sbClause.ToString();
			}

			sbClause = new StringBuilder();

			/* Event Start in range */
			if(startTime != DateTime.MinValue && startTime != DateTime.MaxValue)
			{
				if(sbClause.Length > 0) { sbClause.Append(" AND "); }
				sbClause.Append("DATEADD(ms, Trace.Duration, Trace.StartTime) >= '");
				sbClause.Append(startTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
				sbClause.Append("'");
			}

			/* Event End in range */
			if(endTime != DateTime.MinValue && endTime != DateTime.MaxValue)
			{
				if(sbClause.Length > 0) { sbClause.Append(" AND "); }
				sbClause.Append("Trace.StartTime <= '");
				sbClause.Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
				sbClause.Append("'");
			}

			return sbClause.ToString();
		}

		/// <summary>
		/// Start date/time of the events to be filtered.
		/// </summary>
		[Brareza.Profiling.Framework.GridFilters.GridFilterOptionAttribute("StartTime")]
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		/// <summary>
		/// End date/time of the events to be filtered.
		/// </summary>
		[Brareza.Profiling.Framework.GridFilters.GridFilterOptionAttribute("EndTime")]
		public DateTime EndTime
		{
			get {return endTime;}
			set {endTime = value;}
		}

		/// <summary>
		/// Retrieve the value of a filter option for display to the user. The value returned should be in human-readable form.
		/// </summary>
		/// <param name="optionName">value returned as per GridFilterOptionAttribute and GridFilterDetailsAttribute.Description</param>
		protected override string GetDescriptionOptionValue(Brareza.Profiling.Framework.GridFilters.GridFilterOption[] options, string optionName)
		{
			// For any other option name, or a set bound, the formatting falls through to the base
			// class.
			switch(optionName)
			{
				case "StartTime":
					if(startTime == DateTime.MinValue || startTime == DateTime.MaxValue)
					{
						return "(minimum)";
					}
					break;
				case "EndTime":
					if(endTime == DateTime.MinValue || endTime == DateTime.MaxValue)
					{
						return "(maximum)";
					}
					break;
			
			}

			return base.GetDescriptionOptionValue(options, optionName);
		}

	}
}
