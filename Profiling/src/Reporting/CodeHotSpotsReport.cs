/*
 * Builds a hot-spot report from code trace data. SQL Server sums the durations and hit counts of
 * leaf trace entries per stack trace. Each stack's totals are credited to its first frame that
 * does not start with ExcludePrefix. The per-frame totals are then written out sorted by total
 * duration, largest first. Progress is reported during both the read phase and the write phase
 * against one shared denominator, and all database work runs inside a read-committed transaction
 * while the handle's connection is locked.
 */
using System;
using System.Data;
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// Summary description for CodeHotSpotsReport.
	/// </summary>
	[ReportAttribute("Code\\Hot Spots",ReportType.Custom,"Attempts to locate code hot spots using Code trace information.")]
	public class CodeHotSpotsReport : Report
	{
		/// <summary>
		/// When null, no frame is skipped, so each stack is credited to its first line.
		/// </summary>
		private string excludePrefix;
		/// <summary>
		/// Only leaf entries (no row names them as parent) with an empty SubOperation are summed.
		/// Totals are grouped per stack hash in a temp table, which is joined back to fetch the
		/// stack text and dropped in the same batch.
		/// </summary>
		private const string SelectCommandSqlServer = @"SELECT 
				b.Hash AS Hash, 
				SUM(c.Duration) AS TotalDuration, 
				COUNT(*) AS TotalCount 
			INTO #t
			FROM Prf_CodeTrace a 
			JOIN Prf_CodeStackTraces b 
			ON a.StackTraceHash = b.Hash,
			Prf_CodeDurationTrace c 
			WHERE a.EntryID = c.EntryID AND c.SubOperation = '' AND NOT EXISTS (SELECT TOP 1 EntryID FROM Prf_CodeTrace z WHERE z.ParentEntryID = a.EntryID)
			GROUP BY b.Hash

			SELECT StackTrace, TotalDuration, TotalCount
			FROM Prf_CodeStackTraces a
			JOIN #t b
			ON a.Hash = b.Hash

			DROP TABLE #t";
		private const string CountCommandSqlServer = @"SELECT COUNT(*) FROM Prf_CodeStackTraces";

		public CodeHotSpotsReport()
		{			
		}

		protected string ExcludePrefix
		{
			get { return this.excludePrefix; }
			set { this.excludePrefix = value; }
		}

		protected override void RunReport(Report.AsyncReportHandle handle, IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback)
		{
			IDbConnection conn = handle.SqlConnection;
			if (conn == null)
				throw new Exception("Missing database connection (SQL).");

			int count = 0;
			int expectedResultsCount;

			Hashtable results = new Hashtable();
			// Holding the connection's lock keeps other code that locks it from sending commands
			// while this transaction is open.
			lock(conn)
			{
				// Start transaction
				IDbTransaction trans = null;
				try
				{
					trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
					
					// Setup communication channel with SQL server
					IDbCommand countCmd = conn.CreateCommand();
					try
					{
						// The row count plus 100 becomes the progress denominator; the extra 100
						// is the span the write loop fills after reading ends.
						countCmd.CommandText = CountCommandSqlServer;
						countCmd.Transaction = trans;

						// Calculate totals
						expectedResultsCount = Convert.ToInt32(countCmd.ExecuteScalar()) + 100;
					}
					finally
					{
						if (countCmd != null)
							countCmd.Dispose();
					}

					// Prepare SQL statement
					string operationsMask = null;
							
					IDbCommand cmd = conn.CreateCommand();
					try
					{
						cmd.CommandText = SelectCommandSqlServer;
						cmd.Transaction = trans;

						IDataReader reader = cmd.ExecuteReader();
						try
						{
							// Aggregate information.

							while (reader.Read())
							{
								string key = reader.GetString(0);
								double value = reader.GetDouble(1);
								int valueCount = reader.GetInt32(2);

								if (operationsMask == null || key.IndexOf(operationsMask) >= 0)
									foreach (string row in key.Split('\n'))
									{
										string label = row.Trim();

										#region Validation
										if (null != this.excludePrefix)
										{
											if (label.StartsWith(this.excludePrefix))
											{
												continue;
											}
										}
										#endregion

										// Only the first non-excluded frame is credited, because
										// both branches break. For example, stack "A\nB\nC" with
										// prefix "A" adds only to B. If every frame is excluded,
										// the row adds nothing but still advances progress.
										object[] val = (object[])results[label];
										if (val == null)
										{
											results[label] = new object[] {label, value, valueCount};
											break;
										}
										else
										{
											val[1] = (double)val[1] + value;
											val[2] = (int)val[2] + valueCount;
											break;
										}
									}

								count++;
								NotifyCallback(handle, Report.GetPercent(count, expectedResultsCount), callback);
							}
						}
						finally
						{
							if (reader != null)
								reader.Dispose();
						}
					}
					finally
					{					
						if (cmd != null)
							cmd.Dispose();
					}

					// Clearing trans after the commit means the finally block rolls back only when
					// an exception skipped the commit.
					trans.Commit();
					trans = null;
				}
				finally
				{
					if (trans != null) 
						trans.Rollback();
				}
			}

			ArrayList tempList = new ArrayList(results.Values);
			tempList.Sort(new TupleComparer());
			writer.UpdateColumns(new string[] {"Code Location","Total Duration (ms)","Hit Count", "Average Duration (ms)"}, new Type[] {typeof(string),typeof(double),typeof(string),typeof(double)});
			writer.SetDefaultOrdering(1, false);
			
			int gcount=0;
			foreach (object[] val in tempList)
			{
				gcount++;

				double duration = (double)val[1];
				int hits = (int)val[2];
				
				double averageDuration = duration/hits;

				writer.WriteData(new object[] { (string)val[0], duration, hits, averageDuration });
				// The read phase leaves progress near expectedResultsCount-100, and this loop adds
				// its own percentage of the list on top of that base.
				this.NotifyCallback(handle, Report.GetPercent((expectedResultsCount-100) + Report.GetPercent(gcount,tempList.Count),expectedResultsCount), callback);
			}
		}


		/// <summary>
		/// Orders result tuples by total duration (index 1), descending. Comparing 5.0 with 3.0
		/// returns -1, which puts 5.0 first; equal totals return 0.
		/// </summary>
		private class TupleComparer : IComparer
		{
			#region IComparer Members

			public int Compare(object x, object y)
			{
				double first = (double)((Object[])x)[1];
				double second = (double)((Object[])y)[1];

				if (first<second)
				{
					// Second means smaller
					return 1;	
				}
				else if (first>second)
				{
					// Second means larger
					return -1;
				}
				else
					return 0;

			}

			#endregion
		}
	}
}
