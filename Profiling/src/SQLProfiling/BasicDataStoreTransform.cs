/*
 * Filters captured SQL events by minimum duration, code-block nesting, error state and a
 * substring. It works in memory through ApplyFilter and, for SQL Server or Firebird stores,
 * through a SQL WHERE clause that selects matching row IDs for each range. Whenever the grid
 * filter collection changes, its enabled clauses are combined into optionalFilterQuery. Every
 * setter that changes a criterion calls NotifyFilterChanged, which rebuilds filterWhereClause
 * before the base notification. With gridFilterOverride set and a non-empty grid query, the basic
 * criteria are dropped from the clause.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Collections;

using FirebirdSql.Data.FirebirdClient;

using Brareza.Profiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Diagnostics.Support;

namespace Brareza.Profiling.SQLProfiling
{
	public class BasicDataStoreTransform: ProfilerDataStoreTransform
	{
		/// <summary>
		/// These columns are matched with LIKE by the substring filter; stack traces are matched
		/// separately through Prf_SqlStackTraces.
		/// </summary>
		static readonly string[] FilterableColumns = new string[] { "CommandText", "StartTime", "ProcessName", "ThreadID" };

		private SqlServerDataStoreSql sqlServerDataStore;
		private FbDataStoreSql fbDataStore;

		private volatile string substringFilter;
		/// <summary>
		/// -1 disables the duration limit.
		/// </summary>
		private double durationFilter = -1.0;
		private volatile bool nestedSqlFilter;
		private volatile bool captureOnlyErrors;
		private volatile string optionalFilterQuery;
		private GridFilterCollection gridFilters;
		private bool gridFilterOverride;
        private EventHandler gridFilterOverrideChanged;

		private volatile bool suspendGridFiltersCollectionChanged;

		/// <summary>
		/// The current WHERE clause, which is empty when no criterion applies. FilterRange copies
		/// it into a local before use.
		/// </summary>
		private string filterWhereClause = string.Empty;
		/// <summary>
		/// A reusable buffer of zero-based indexes. It is also the lock that serializes range
		/// queries across both stores.
		/// </summary>
		private ArrayList rangeList = new ArrayList();

		public BasicDataStoreTransform(IProfilerDataStore dataStore) : base (dataStore)
		{
			this.gridFilters = new GridFilterCollection();
			this.gridFilters.CollectionChanged += new GridFilterCollectionChangedEventHandler(GridFiltersCollectionChanged);

			sqlServerDataStore = dataStore as SqlServerDataStoreSql;
			fbDataStore = dataStore as FbDataStoreSql;

			// Builds the initial clause with every criterion off. For other store types the clause
			// stays empty.
			if(sqlServerDataStore != null || fbDataStore != null)
			{
				BuildFilterWhereClause(null, -1, false, false);
			}
		}

		/// <summary>
		/// Returns true to hide the event; the first criterion it fails decides. For example, with
		/// DurationFilter 100, an event lasting 50 returns true.
		/// </summary>
		protected override bool ApplyFilter(ProfilerData data)
		{
			CombinedSqlProfilingEvent sqlEvent = data as CombinedSqlProfilingEvent;

			// Each property is read once into a local so every check uses a single consistent
			// value.
			bool nestedSqlFilter = this.NestedSqlFilter;
			if(nestedSqlFilter)
			{
				// With the nested filter on, events without code blocks are hidden.
				if(sqlEvent.CodeBlocks == null || sqlEvent.CodeBlocks.Length == 0)
				{
					return true;
				}
			}
			bool captureOnlyErrors = this.CaptureOnlyErrors;
			if(captureOnlyErrors)
			{
				if(!sqlEvent.IsError)
				{
					return true;
				}
			}

			double durationFilter = this.DurationFilter;
			if(durationFilter >= 0)
			{
				if(sqlEvent.Duration < durationFilter)
				{
					return true;
				}
			}

			string substringFilter = this.SubstringFilter;
			if(substringFilter != null)
			{
				if(!sqlEvent.ContainsSubstring(substringFilter))
				{
					return true;
				}
			}

			return false;
		}


		public string SubstringFilter
		{
			get { return this.substringFilter; }
			set
			{
				// Setting an equal value skips both the rebuild and the notification.
				if(this.substringFilter == value) return;
				this.substringFilter = value;
				this.NotifyFilterChanged();
			}
		}

		public double DurationFilter
		{
			// A double cannot be volatile, so reads and writes go through lock(this) instead.
			get { lock(this) { return this.durationFilter; } }
			set
			{
				lock(this)
				{
					if(this.durationFilter == value) return;
					this.durationFilter = value;
				}
				// The notification runs outside the lock.
				this.NotifyFilterChanged();
			}
		}

		public bool NestedSqlFilter
		{
			get { return this.nestedSqlFilter; }
			set
			{
				if(this.nestedSqlFilter == value) return;
				this.nestedSqlFilter = value;
				this.NotifyFilterChanged();
			}
		}

		public bool CaptureOnlyErrors
		{
			get { return this.captureOnlyErrors; }
			set
			{
				if(this.captureOnlyErrors == value) return;
				this.captureOnlyErrors = value;
				this.NotifyFilterChanged();
			}
		}

		internal string OptionalFilterQuery
		{
			get { return this.optionalFilterQuery; }
		}

		internal GridFilterCollection GridFilters
		{
			get { return this.gridFilters; }
		}

		internal bool GridFilterOverride
		{
			get { return this.gridFilterOverride; }
			set
			{
				if(this.gridFilterOverride == value) return;
				this.gridFilterOverride = value;
				// Subscribers are told about the override before the clause is rebuilt.
				this.OnGridFilterOverrideChanged();

				this.NotifyFilterChanged();
			}
		}
		public event EventHandler GridFilterOverrideChanged
		{
			// Synchronized instance accessors lock on this, the same lock that DurationFilter
			// uses.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.gridFilterOverrideChanged = (EventHandler)Delegate.Combine(this.gridFilterOverrideChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.gridFilterOverrideChanged = (EventHandler)Delegate.Remove(this.gridFilterOverrideChanged, value);
			}
		}
		protected virtual void OnGridFilterOverrideChanged()
		{
			// The delegate is null when nobody has subscribed.
			if(this.gridFilterOverrideChanged != null)
			{
				this.gridFilterOverrideChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The transform is active when ApplyTransform is on and some basic criterion is set. A
		/// non-empty grid query activates it regardless of ApplyTransform.
		/// </summary>
		protected override bool GetApplyTransformInternal()
		{
			return (this.ApplyTransform &&
				(this.nestedSqlFilter || this.durationFilter != -1 || this.substringFilter != null || this.captureOnlyErrors)) ||
				(this.optionalFilterQuery != null && this.optionalFilterQuery.Length > 0);
		}

		protected override void NotifyFilterChanged()
		{
			BuildFilterWhereClause(this.substringFilter, this.durationFilter, this.nestedSqlFilter, this.captureOnlyErrors);
			base.NotifyFilterChanged ();
		}

		/// <summary>
		/// The basic criteria come from the arguments, but the grid query and the override come
		/// from the fields. The parts are joined with AND.
		/// </summary>
		private void BuildFilterWhereClause(
			string substringFilter,
			double durationFilter,
			bool nestedSqlFilter,
			bool captureOnlyErrors
			)
		{
			if(sqlServerDataStore == null && fbDataStore == null)
			{
				return;
			}

			bool optionalFilterQueryExists = this.optionalFilterQuery != null && this.optionalFilterQuery.Length > 0;
			StringBuilder sb = new StringBuilder();
			if(this.ApplyTransform)
			{
				// The basic criteria are left out only when a grid query exists and the override
				// is on.
				if(!optionalFilterQueryExists || !this.gridFilterOverride)
				{
					StringBuilder substringFilterBuilder = new StringBuilder();

					if(durationFilter > -1)
					{
						if(sb.Length > 0) sb.Append(" AND ");
						sb.Append("Trace.Duration >= ");
						// The invariant culture keeps '.' as the decimal separator in any locale,
						// so 1.5 is never written as "1,5".
						sb.Append(durationFilter.ToString(CultureInfo.InvariantCulture));
					}
					if(nestedSqlFilter)
					{
						if(sb.Length > 0) sb.Append(" AND ");
						sb.Append("Trace.TopLevel = 0");
					}
					if(captureOnlyErrors)
					{
						if(sb.Length > 0) sb.Append(" AND ");
						// Error events are those with a non-empty ErrorCondition that is not a
						// 'Return Value:' message. Firebird has no DATALENGTH: there the test is <> ''.
						if(fbDataStore != null)
							sb.Append("(Trace.ErrorCondition IS NOT NULL AND Trace.ErrorCondition NOT LIKE 'Return Value:%' AND Trace.ErrorCondition <> '')");
						else
							sb.Append("(Trace.ErrorCondition IS NOT NULL AND Trace.ErrorCondition NOT LIKE 'Return Value:%' AND DATALENGTH(Trace.ErrorCondition) > 0)");
					}
					if(substringFilter != null && substringFilter.Length > 0)
					{
						if(sb.Length > 0) sb.Append(" AND ");
						// Single quotes are doubled so the text stays inside the literal, for
						// example O'Brien becomes LIKE '%O''Brien%'.
						string likeExpr = "LIKE '%" + substringFilter.Replace("'", "''") + "%'";

						string or = " OR ";

						substringFilterBuilder.Length = 0;
						foreach(string column in FilterableColumns)
						{
							if(substringFilterBuilder.Length > 0) substringFilterBuilder.Append(or);
							substringFilterBuilder.Append(column);
							substringFilterBuilder.Append(" ");
							substringFilterBuilder.Append(likeExpr);
						}
						// The stack-trace subquery is ORed with the column tests, and the whole
						// group is then wrapped: "(CommandText LIKE ... OR ... OR
						// Trace.StackTraceHash IN (...))".
						if(substringFilterBuilder.Length > 0) substringFilterBuilder.Append(or);
						substringFilterBuilder.Append("Trace.StackTraceHash IN (SELECT Hash FROM Prf_SqlStackTraces WHERE StackTrace ");
						substringFilterBuilder.Append(likeExpr);
						substringFilterBuilder.Append(")");
						substringFilterBuilder.Append(")");
						substringFilterBuilder.Insert(0, "(");

						sb.Append(substringFilterBuilder.ToString());
					}
				}
			}

			if(optionalFilterQueryExists)
			{
				// The grid query is parenthesized only when something precedes it, for example
				// "Trace.Duration >= 100 AND ((Trace.ThreadID=5))".
				bool parenthesize = false;
				if(sb.Length > 0)
				{
					sb.Append(" AND (");
					parenthesize = true;
				}
				sb.Append(this.optionalFilterQuery);
				if(parenthesize)
				{
					sb.Append(")");
				}
			}

			if(sb.Length > 0)
			{
				this.filterWhereClause = sb.ToString();
			}
			else
			{
				this.filterWhereClause = string.Empty;
			}
		}

		/// <summary>
		/// Stores other than SQL Server and Firebird use the base class. Otherwise the method
		/// selects RowIDs in (offset, offset+length] and maps RowID-1, because RowID is one-based.
		/// For example, offset 10 and length 5 query RowIDs 11 to 15 and map indexes 10 to 14.
		/// </summary>
		protected override void FilterRange(int offset, int length)
		{
			if(sqlServerDataStore == null && fbDataStore == null)
			{
				base.FilterRange (offset, length);
				return;
			}

			if(fbDataStore != null)
			{
				string filterWhereClause = this.filterWhereClause;
				// With no clause, every index in the range is mapped without querying.
				if(filterWhereClause == null || filterWhereClause.Length == 0)
				{
					for(int i = offset; i < offset + length; i++)
					{
						AddToMappings(i);
					}

					return;
				}

				// If the query throws, the exception is swallowed and no index from the range is
				// mapped.
				try
				{
					lock(rangeList)
					{
						rangeList.Clear();
						FbConnection connection = fbDataStore.ReadConnection;
						// The read connection is locked because other code may use it too.
						lock(connection)
						{
							using(FbTransaction transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
							{
								using(FbCommand command = connection.CreateCommand())
								{
									command.Transaction = transaction;
									command.CommandText =
										"SELECT RowID FROM Prf_SqlTrace Trace WHERE Trace.RowID>" + offset +
										" AND Trace.RowID<=" + (offset + length) +
										" AND (" +
										filterWhereClause + ")"
                                        ;

									using(FbDataReader reader = command.ExecuteReader())
									{
										while(reader.Read())
										{
											int rowId = reader.GetInt32(0);
											rangeList.Add(rowId - 1);
										}
									}
								}
							}
						}

						// Mapping happens after the reader, transaction and connection lock are
						// released.
						foreach(int i in rangeList)
						{
							AddToMappings(i);
						}

						rangeList.Clear();
					}
				}
				catch{}
			} else if(sqlServerDataStore != null)
			{
				// Mirrors the Firebird branch, using SqlClient types.
				string filterWhereClause = this.filterWhereClause;
				if(filterWhereClause == null || filterWhereClause.Length == 0)
				{
					for(int i = offset; i < offset + length; i++)
					{
						AddToMappings(i);
					}

					return;
				}

				try
				{
					lock(rangeList)
					{
						rangeList.Clear();
						SqlConnection connection = sqlServerDataStore.ReadConnection;
						lock(connection)
						{
							using(SqlTransaction transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
							{
								using(SqlCommand command = connection.CreateCommand())
								{
									command.Transaction = transaction;
									command.CommandText =
										"SELECT RowID FROM Prf_SqlTrace Trace WHERE Trace.RowID>" + offset +
										" AND Trace.RowID<=" + (offset + length) +
										" AND (" +
										filterWhereClause + ")"
                                        ;

									using(SqlDataReader reader = command.ExecuteReader())
									{
										while(reader.Read())
										{
											int rowId = reader.GetInt32(0);
											rangeList.Add(rowId - 1);
										}
									}
								}
							}
						}

						foreach(int i in rangeList)
						{
							AddToMappings(i);
						}

						rangeList.Clear();
					}
				}
				catch{}
			}
		}

		/// <summary>
		/// Runs on any collection change. It rebuilds optionalFilterQuery from the enabled filters:
		/// each non-empty clause is parenthesized, and the clauses are ANDed, for example
		/// "(Trace.ThreadID=5) AND (...)". Each clause is requested for the store type in use, and
		/// the result is empty when there are none.
		/// </summary>
		private void GridFiltersCollectionChanged(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e)
		{
			if(this.suspendGridFiltersCollectionChanged) return;

			StringBuilder sb = new StringBuilder();
			lock(this.gridFilters)
			{
				string filter;
				foreach(GridFilter gridFilter in gridFilters)
				{
					if(!gridFilter.Enabled) continue;

					if(sqlServerDataStore != null)
					{
						filter = gridFilter.GetSqlWhereClause(typeof(SqlServerDataStoreSql));
					}
					else if(fbDataStore != null)
					{
						filter = gridFilter.GetSqlWhereClause(typeof(FbDataStoreSql));
					}
					else
					{
						filter = string.Empty;
					}

					if(filter != null && filter.Length > 0)
					{
						if(sb.Length > 0) sb.Append(" AND ");
						sb.Append("(");
						sb.Append(filter);
						sb.Append(")");
					}
				}
			}

			this.optionalFilterQuery = sb.ToString();
			// Stores the grid query, then rebuilds the WHERE clause and notifies listeners.
			this.NotifyFilterChanged();
		}
	}
}
