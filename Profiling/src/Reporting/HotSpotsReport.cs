/*
 * Ranks code locations by the total time of the SQL queries issued from them. For each distinct
 * stack trace it reads the summed duration and the query count, picks the first trimmed line that
 * does not start with ExcludePrefix, and adds the figures into a table keyed by that line. The
 * entries are then sorted by total duration, largest first, and written with an average column;
 * progress is reported during the read and again while writing.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Remoting;
using System.Text;

namespace Brareza.Profiling.Reporting
{
	[Report( @"SQL\Hot Spots", ReportType.DataSet, "Attempts to locate code hot spots using SQL trace information." )]
	public class HotSpotsReport : Report
	{
		string excludePrefix;
		/// <summary>
		/// Orders tuples [line, total duration, count] by total duration, largest first, by
		/// returning 1 when x is smaller.
		/// </summary>
		private class TupleComparer : IComparer
		{
			#region IComparer Members

			public int Compare( object x, object y )
			{
				double d1 = (double) ((object[]) x)[1];
				double d2 = (double) ((object[]) y)[1];

				if ( d1 < d2 )
					return 1;

				if ( d1 > d2 )
					return -1;

				return 0;
			}

			#endregion
		}


		public HotSpotsReport()
		{
		}

		/// <summary>
		/// Lines starting with this prefix are skipped when choosing a trace's location; when null,
		/// the first line of every trace is used.
		/// </summary>
		protected string ExcludePrefix
		{
			get
			{
				return excludePrefix;
			}
			set
			{
				excludePrefix = value;
			}
		}

		const string SelectCommandSQLite = @"SELECT b.StackTrace, SUM(a.Duration), COUNT(*) FROM SqlTrace a JOIN StackTraces b ON a.StackTraceHash = b.Hash GROUP BY a.StackTraceHash";
		const string CountCommandSQLite = @"SELECT COUNT(*) FROM StackTraces";

		/// <summary>
		/// The batch groups durations and counts per hash into temporary table #t, joins it back to
		/// get the stack trace text, and then drops #t.
		/// </summary>
		const string SelectCommandSqlServer = "SELECT \r\n\t\t\t\tb.Hash AS Hash, \r\n\t\t\t\tSUM(a.Duration) AS TotalDuration, \r\n\t\t\t\tCOUNT(*) AS TotalCount \r\n\t\t\tINTO #t\r\n\t\t\tFROM Prf_SqlTrace a \r\n\t\t\tJOIN Prf_SqlStackTraces b \r\n\t\t\tON a.StackTraceHash = b.Hash \r\n\t\t\tGROUP BY b.Hash\r\n\r\n\t\t\tSELECT StackTrace, TotalDuration, TotalCount\r\n\t\t\tFROM Prf_SqlStackTraces a\r\n\t\t\tJOIN #t b\r\n\t\t\tON a.Hash = b.Hash\r\n\r\n\t\t\tDROP TABLE #t";
		const string CountCommandSqlServer = @"SELECT COUNT(*) FROM Prf_SqlStackTraces";

		protected override void RunReport( AsyncReportHandle handle, IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback )
		{
			IDbConnection conn = handle.SqlConnection;

			if ( conn == null )
			{
				throw new Exception( "Missing database connection (SQL)." );
			}

			int count = 0;
			int total;
			Hashtable h = new Hashtable();

			// Locking the shared connection keeps other users of it from running commands during
			// this transaction.
			lock ( conn )
			{
				IDbTransaction t = null;

				try
				{
					// perform initial query to calculate total number of rows
					t = conn.BeginTransaction( IsolationLevel.ReadCommitted );

					using ( var listCmd = conn.CreateCommand() )
					{
						listCmd.CommandText = CountCommandSqlServer;

						listCmd.Transaction = t;

						// The extra 100 units are the span left for the writing phase: that loop
						// reports total − 100 plus GetPercent(i, sorted.Count).
						total = Convert.ToInt32( listCmd.ExecuteScalar() ) + 100;
					}

					string filter = null;

					// get unique stack traces for selected url
					using ( var cmd = conn.CreateCommand() )
					{
						cmd.CommandText = SelectCommandSqlServer;

						cmd.Transaction = t;

						using ( var reader = cmd.ExecuteReader() )
						{
							while ( reader.Read() )
							{
								string stackTrace = reader.GetString( 0 );
								double totalDuration = reader.GetDouble( 1 );
								int totalCount = reader.GetInt32( 2 );

								// filter is never assigned in this method, so every row passes
								// this test.
								if ( filter == null || stackTrace.IndexOf( filter ) >= 0 )
								{
									// only the first line that is not excluded counts
									foreach ( string s in stackTrace.Split( '\n' ) )
									{
										string line = s.Trim();
										if ( excludePrefix == null || !line.StartsWith( excludePrefix ) )
										{
											// Example: two traces whose first kept line is "at
											// A.B()" with 30 ms/2 queries and 20 ms/1 query merge
											// into one entry of 50 ms and 3 queries.
											object[] tuple = (object[]) h[line];

											if ( tuple == null )
											{
												h[line] = new object[] {
													                       line,
													                       totalDuration,
													                       totalCount
												                       };
											}
											else
											{
												tuple[1] = (double) tuple[1] + (double) totalDuration;
												tuple[2] = (int) tuple[2] + (int) totalCount;
											}

											break;
										}
									}
								}

								// Progress counts every row read, including rows that added to no
								// location.
								count++;
								NotifyCallback( handle, GetPercent( count, total ), callback );
							}
						}
					}

					t.Commit();
					t = null;
				}
				finally
				{
					// Still set only when a step before Commit threw, so the read transaction is
					// rolled back instead of being left open on the shared connection.
					if ( t != null )
						t.Rollback();
				}
			}

			// fill data
			ArrayList sorted = new ArrayList( h.Values );

			sorted.Sort( new TupleComparer() );

			// update columns
			writer.UpdateColumns
				( new string[] { "Code Location", "Total Duration (ms)", "Query Count", "Average Duration (ms)", },
					new Type[] { typeof( string ), typeof( double ), typeof( int ), typeof( double ), } );
			// Column 1 is total duration; descending order matches the sort above.
			writer.SetDefaultOrdering( 1, false );

			int i = 0;
			foreach ( object[] tuple in sorted )
			{
				double duration = (double) tuple[1];
				int queryCount = (int) tuple[2];
				// queryCount is at least 1 here, because every entry starts from a grouped
				// COUNT(*).
				double average = duration / queryCount;

				writer.WriteData( (string) tuple[0], duration, queryCount, average );

				NotifyCallback( handle, GetPercent( total - 100 + GetPercent( i, sorted.Count ), total ), callback );
				i++;
			}
		}
	}
}
