/*
 * Builds a SQL condition that keeps only code trace entries having at least one row in
 * Prf_CodeDurationTrace whose Duration lies within an optional minimum and maximum. Any negative
 * bound counts as unset, and with both unset no condition is produced. Values are formatted with
 * the invariant culture so decimals always use a period in the SQL text. The FbDataStoreCode store
 * gets a count-based subquery, while every other store type gets an EXISTS subquery. The two
 * bounds are exposed as filter options, and the description override shows placeholders for unset
 * bounds.
 */
using System;
using System.Globalization;

using Brareza.Profiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SqlProfiling;


namespace Brareza.Profiling.Framework.GridFilters
{
	[GridFilterDetails( "Duration", "Show code events with duration between ?MinDuration? and ?MaxDuration?.", GridFilterType.Code )]
	public class CodeDurationGridFilter : GridFilter
	{
		/// <summary>
		/// Both bounds start at -1, and any negative value means that side of the range is
		/// unbounded.
		/// </summary>
		private double minDuration = -1;
		private double maxDuration = -1;

		public CodeDurationGridFilter()
		{
		}

		public override string GetSqlWhereClause( Type dataStoreType )
		{
			// With neither bound set the empty string is returned, adding no restriction.
			if (minDuration < 0 && maxDuration < 0) {
				return string.Empty;
			}

			// FbDataStoreCode gets the form "count(*) ... > 0"; all other store types get the
			// equivalent "EXISTS(SELECT TOP 1 ...)".
			if (dataStoreType == typeof(FbDataStoreCode)) {
				if (minDuration < 0) {
					return string.Format(CultureInfo.InvariantCulture, "((SELECT count(*) FROM Prf_CodeDurationTrace Dur WHERE Duration <= {0} AND Trace.EntryID=Dur.EntryID) > 0)", maxDuration);
				} else if (maxDuration < 0) {
					return string.Format(CultureInfo.InvariantCulture, "((SELECT count(*) FROM Prf_CodeDurationTrace Dur WHERE Duration >= {0} AND Trace.EntryID=Dur.EntryID) > 0)", minDuration);
				} else {
					//Reverse if the values were entered incorrectly.
					if (maxDuration < minDuration) {
						// The swap writes back to the fields, so the stored options stay swapped
						// afterwards; e.g. min 50 and max 10 become min 10 and max 50, giving
						// "Duration <= 50 AND Duration >= 10".
						double tempDuration = maxDuration;
						maxDuration = minDuration;
						minDuration = tempDuration;
					}
					// Placeholder {1} takes the maximum and {0} the minimum, matching the argument
					// order.
					return string.Format(CultureInfo.InvariantCulture, "((SELECT count(*) FROM Prf_CodeDurationTrace Dur WHERE Duration <= {1} AND Duration >= {0} AND Trace.EntryID=Dur.EntryID) > 0)", minDuration, maxDuration);
				}
			} else {
				if (minDuration < 0) {
					return string.Format(CultureInfo.InvariantCulture, "EXISTS(SELECT TOP 1 * FROM Prf_CodeDurationTrace Dur WHERE Duration <= {0} AND Trace.EntryID=Dur.EntryID)", maxDuration);
				} else if (maxDuration < 0) {
					return string.Format(CultureInfo.InvariantCulture, "EXISTS(SELECT TOP 1 * FROM Prf_CodeDurationTrace Dur WHERE Duration >= {0} AND Trace.EntryID=Dur.EntryID)", minDuration);
				} else {
					//Reverse if the values were entered incorrectly.
					if (maxDuration < minDuration) {
						double tempDuration = maxDuration;
						maxDuration = minDuration;
						minDuration = tempDuration;
					}
					return string.Format(CultureInfo.InvariantCulture, "EXISTS(SELECT TOP 1 * FROM Prf_CodeDurationTrace Dur WHERE Duration <= {1} AND Duration >= {0} AND Trace.EntryID=Dur.EntryID)", minDuration, maxDuration );
				}
			}
		}

		[GridFilterOption( @"MinDuration" )]
		public double MinDuration
		{
			get
			{
				return this.minDuration;
			}
			set
			{
				this.minDuration = value;
			}
		}

		[GridFilterOption( @"MaxDuration" )]
		public double MaxDuration
		{
			get
			{ 
				return this.maxDuration;
			}
			set
			{
				this.maxDuration = value;
			}
		}

		protected override string GetDescriptionOptionValue( GridFilterOption[] options, string optionName )
		{
			switch( optionName )
			{
				case "MinDuration":
					// An unset bound is described as "(minimum)" or "(maximum)" rather than its
					// negative sentinel value.
					return this.minDuration < 0 ? "(minimum)" : base.GetDescriptionOptionValue( options, optionName );

				case "MaxDuration":
					return this.maxDuration < 0 ? "(maximum)" : base.GetDescriptionOptionValue( options, optionName );
			}

			return base.GetDescriptionOptionValue( options, optionName );
		}
	}
}
