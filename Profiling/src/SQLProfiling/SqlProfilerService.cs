using System;
using System.Collections;
using System.IO;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// Receives the SQL events, pairs each statement's start with its end and keeps the statements
	/// the duration, nested and errors-only settings let through.
	/// </summary>
	public class SqlProfilerService : ProfilerService
	{
		private static SqlProfilerService publishedService;
		private PerformanceCounterDefinition[] performanceCounters;
		private double durationFilter = -1;
		private bool nestedSqlFilter;
		private bool captureOnlyErrors;
		private Hashtable pendingEvents = new Hashtable();
		private SqlTransactionTracker transactionTracker = new SqlTransactionTracker();

		public SqlProfilerService(SqlProfilerDataStore dataStore) : base(dataStore)
		{
		}

		/// <summary>
		/// The service this process publishes at SqlProfilerServiceControl's address.
		/// </summary>
		public static SqlProfilerService PublishedService
		{
			get { return publishedService; }
		}

		public void Publish()
		{
			publishedService = this;
			Publish(8255, "SqlProfilerService");
		}

		/// <summary>
		/// Whether the profiled processes send SQL events; shared by every process on the machine.
		/// </summary>
		public static bool ProfilerEnabledSql
		{
			get { return GetSwitch("Sql"); }
			set { SetSwitch("Sql", value); }
		}

		public new SqlProfilerDataStore DataStore
		{
			get { return (SqlProfilerDataStore)base.DataStore; }
		}

		public PerformanceCounterDefinition[] PerformanceCounters
		{
			get { return this.performanceCounters; }
			set { this.performanceCounters = value; }
		}

		/// <summary>
		/// Statements shorter than this are dropped; -1 keeps every statement.
		/// </summary>
		public double DurationFilter
		{
			get { return this.durationFilter; }
			set { this.durationFilter = value; }
		}

		/// <summary>
		/// Keeps only the statements run inside a profiled code block.
		/// </summary>
		public bool NestedSqlFilter
		{
			get { return this.nestedSqlFilter; }
			set { this.nestedSqlFilter = value; }
		}

		/// <summary>
		/// Keeps only the statements that failed.
		/// </summary>
		public bool CaptureOnlyErrors
		{
			get { return this.captureOnlyErrors; }
			set { this.captureOnlyErrors = value; }
		}

		/// <summary>
		/// The statements that have started and not yet ended, as ActiveQueriesForm lists them.
		/// </summary>
		public StartOperationEvent[] ActiveQueries
		{
			get
			{
				lock (this.pendingEvents)
				{
					StartOperationEvent[] active = new StartOperationEvent[this.pendingEvents.Count];
					this.pendingEvents.Values.CopyTo(active, 0);
					return active;
				}
			}
		}

		protected override string BufferHeader
		{
			get { return "SQL"; }
		}

		public override bool ProfilerEnabled
		{
			get { return ProfilerEnabledSql; }
			set { ProfilerEnabledSql = value; }
		}

		protected override ProfilerData ReadItem(BinaryReader reader, int protocolVersion)
		{
			return SqlProfilerData.Read(reader, protocolVersion);
		}

		/// <summary>
		/// Holds each start until its end arrives, then makes the combined statement, as the fast
		/// inserters do.
		/// </summary>
		protected override ArrayList Combine(ArrayList events)
		{
			ArrayList combined = new ArrayList();
			foreach (ProfilerData item in events)
			{
				StartOperationEvent start = item as StartOperationEvent;
				if (start != null)
				{
					lock (this.pendingEvents)
					{
						this.pendingEvents[start.OperationID] = start;
					}
					continue;
				}

				EndOperationEvent end = item as EndOperationEvent;
				if (end == null)
				{
					continue;
				}

				lock (this.pendingEvents)
				{
					start = (StartOperationEvent)this.pendingEvents[end.OperationID];
					this.pendingEvents.Remove(end.OperationID);
				}
				if (start == null)
				{
					continue;
				}

				if (this.durationFilter > -1 && end.Duration < this.durationFilter)
				{
					continue;
				}
				if (this.nestedSqlFilter && (start.CodeBlocks == null || start.CodeBlocks.Length == 0))
				{
					continue;
				}
				if (this.captureOnlyErrors)
				{
					bool error = end.ErrorCondition != null && end.ErrorCondition.Length > 0 && !end.ErrorCondition.StartsWith("Return Value");
					if (!error)
					{
						continue;
					}
				}

				CombinedSqlProfilingEvent data = new CombinedSqlProfilingEvent(start.OperationID,
					start.CommandText,
					start.RawCommandText,
					start.CommandTimeout,
					start.StackTrace,
					start.StartTime,
					start.ProcessName,
					start.ThreadID,
					start.CodeBlocks,
					end.Duration,
					end.ErrorCondition,
					string.Empty, start.DatabaseName);
				lock (this.transactionTracker)
				{
					this.transactionTracker.TrackTransactions(data);
				}
				combined.Add(data);
			}
			return combined;
		}

		protected override void FastImport(BinaryReader reader, ImportBufferProgressCallback callback)
		{
			FbDataStoreSql fbStore = DataStore as FbDataStoreSql;
			if (fbStore != null)
			{
				FbFastInserter inserter = new FbFastInserter(reader, fbStore);
				inserter.DurationFilter = this.durationFilter;
				inserter.CaptureOnlyErrors = this.captureOnlyErrors;
				inserter.Run(callback);
			}
			else
			{
				SqlServerFastInserter inserter = new SqlServerFastInserter(reader, (SqlServerDataStoreSql)DataStore);
				inserter.DurationFilter = this.durationFilter;
				inserter.CaptureOnlyErrors = this.captureOnlyErrors;
				inserter.Run(callback);
			}
		}
	}
}
