/*
 * Narrows the rows shown for code profiling events to top-level events and to conditions built
 * from a grid filter collection. For SQL Server or Firebird stores it turns those rules into a SQL
 * condition and asks the database which row IDs in each range pass; for any other store
 * FilterRange defers to the base class. A change to the grid filters rebuilds optionalFilterQuery,
 * then NotifyFilterChanged rebuilds filterWhereClause before the base class is notified, so
 * FilterRange reads the new clause. rangeList serves as both the result buffer and the lock that
 * keeps range queries from overlapping.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;
using Brareza.Profiling;
using Brareza.Profiling.Framework.GridFilters;

namespace Brareza.Profiling.CodeProfiling
{
	public class TopLevelDataStoreTransform : ProfilerDataStoreTransform
	{
		#region Member Variables
		/// <summary>
		/// Both fields are cast from the same store object; when neither cast succeeds, no SQL
		/// clause is ever built and filtering stays with the base class.
		/// </summary>
		private SqlServerDataStoreCode sqlServerDataStore = null;
		private FbDataStoreCode fbDataStore = null;
		
		/// <summary>
		/// Condition appended to the RowID range query in FilterRange; an empty value means every
		/// row in the range is mapped without a query.
		/// </summary>
		private string filterWhereClause = string.Empty;
        /// <summary>
        /// AND-joined clauses of the enabled grid filters, rebuilt on every collection change; null
        /// until the first change.
        /// </summary>
        private volatile string optionalFilterQuery = null;
	
		private GridFilterCollection gridFilters;
	
		private bool gridFilterOverride = false;


		/// <summary>
		/// Reusable buffer of zero-based row indices; it is also locked so that concurrent
		/// FilterRange calls cannot clear each other's results.
		/// </summary>
		private ArrayList rangeList = new ArrayList();
		#endregion
		#region Suspend Events

		private volatile bool suspendGridFiltersCollectionChanged = false;

		#endregion

		#region Constructors
		public TopLevelDataStoreTransform(IProfilerDataStore dataStore) : base(dataStore)
		{
			this.gridFilters = new GridFilterCollection();
			this.gridFilters.CollectionChanged += new GridFilterCollectionChangedEventHandler(GridFiltersCollectionChanged);

			this.sqlServerDataStore = dataStore as SqlServerDataStoreCode;
			this.fbDataStore = dataStore as FbDataStoreCode;

			// Other store types filter in memory through ApplyFilter, so no SQL clause is built
			// for them. The filtering thread may already have made a pass without the clause, so
			// the filter version is bumped too and that pass is redone.
			if (this.sqlServerDataStore != null || this.fbDataStore != null)
				NotifyFilterChanged();
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Returns false only for a CombinedCodeProfilingEvent whose ParentEventID is Guid.Empty;
		/// any other data, including non-code events, returns true.
		/// </summary>
		protected override bool ApplyFilter(ProfilerData data)
		{
			CombinedCodeProfilingEvent codeEvent = data as CombinedCodeProfilingEvent;

			// Apply filter on any top level events (parent id = guid.empty)
			return (codeEvent == null || codeEvent.ParentEventID != Guid.Empty);
		}

		protected override void NotifyFilterChanged()
		{
			// The clause must be rebuilt before the base notification, or a filtering pass started
			// by it could still read the old clause.
			BuildFilterWhereClause(optionalFilterQuery);

			base.NotifyFilterChanged();
		}
		#endregion
		#region External Properties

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
				// Skipping an unchanged value avoids a needless event and a full re-filter.
				if (this.gridFilterOverride == value)
					return;

				this.gridFilterOverride = value;

				OnGridFilterOverrideChanged();

				NotifyFilterChanged();
			}
		}

		public event EventHandler GridFilterOverrideChanged;
		protected virtual void OnGridFilterOverrideChanged()
		{
			if (this.GridFilterOverrideChanged != null)
				this.GridFilterOverrideChanged(this, EventArgs.Empty);
		}
		#endregion
		#region Overridden Methods

		protected override bool GetApplyTransformInternal()
		{
			// The transform stays active while any grid filter produced a condition, even if
			// ApplyTransform is off.
			return (this.ApplyTransform || (this.optionalFilterQuery != null && this.optionalFilterQuery.Length > 0));
		}
		#endregion

		#region Private Helpers
		/// <summary>
		/// The filter is passed in as a parameter, so the volatile field is read only once per
		/// rebuild. With ApplyTransform on, the override off and a user filter "(A) AND (B)", the
		/// result is the ParentEntryID condition followed by " AND ((A) AND (B))"; with the
		/// override on, it is just the user filter; with neither, it is empty.
		/// </summary>
		private void BuildFilterWhereClause(string OptionalFilterqueryRun)
		{
			if (this.sqlServerDataStore == null && this.fbDataStore == null)
				return;

			bool hasUserFilter = (OptionalFilterqueryRun != null && OptionalFilterqueryRun.Length > 0);
			StringBuilder sb = new StringBuilder();

			// The top-level condition is dropped only when the override is set and a user filter
			// exists, so the override has no effect with an empty filter.
			if (this.ApplyTransform && (!hasUserFilter || !this.gridFilterOverride))
			{
				// Apply filter on any top level events (parent id = guid.empty)
				if (this.sqlServerDataStore != null)
					sb.Append("ParentEntryID = '00000000-0000-0000-0000-000000000000'");
				else if (this.fbDataStore != null)
					sb.Append("ParentEntryID = '{00000000-0000-0000-0000-000000000000}'");
			}

			if (hasUserFilter)
			{
				bool parendAdded = false;

				// Wrapping the user filter in parentheses stops an OR inside it from binding
				// looser than the AND before it; no wrapping is needed when it stands alone.
				if (sb.Length > 0)
				{
					sb.Append(" AND (");
					parendAdded = true;
				}

				sb.Append(OptionalFilterqueryRun);

				if (parendAdded)
					sb.Append(")");
			}

			this.filterWhereClause = sb.ToString();
		}

		#endregion
		#region Firebird Methods

		protected override void FilterRange(int offset, int length)
		{
			if (this.sqlServerDataStore == null && this.fbDataStore == null)
			{
				base.FilterRange(offset, length);
				return;
			}

			if (this.fbDataStore != null)
			{
				string rowIDFilter = this.filterWhereClause;

				// With no condition, every index in the range is mapped, matching what the query
				// would return if it had no extra condition.
				if (rowIDFilter == null || rowIDFilter.Length == 0)
				{
					for (int i=offset; i < offset+length; ++i)
						AddToMappings(i);
				}
				else
				{
					try
					{
						lock(this.rangeList)
						{
							this.rangeList.Clear();

							FbConnection connection = fbDataStore.ReadConnection;

							// The read connection is shared, so it is held only while the query
							// runs; mappings are added after it is released.
							lock(connection)
							{
								using (FbTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
								{
									using (FbCommand command = connection.CreateCommand())
									{
										command.Transaction = transaction;
										// RowID is one-based while mapping indices are zero-based:
										// with offset 100 and length 50 the query covers RowIDs
										// 101 to 150, and subtracting one below gives indices 100
										// to 149, the same range the unfiltered loop walks.
										command.CommandText = "SELECT RowID FROM Prf_CodeTrace Trace WHERE Trace.RowID>" + offset + " AND Trace.RowID<=" + (offset+length) + " AND (" + rowIDFilter + ")";

										using (FbDataReader reader = command.ExecuteReader())
										{
											while (reader.Read())
											{
												int rowId = reader.GetInt32(0);
												this.rangeList.Add(rowId-1);
											}
										}
									}
								}
							}

							foreach (int rowId in this.rangeList)
								AddToMappings(rowId);

							this.rangeList.Clear();
						}
					}
					catch
					{
					}
				}
			}
			else if (this.sqlServerDataStore != null)
			{
				// Same steps as the Firebird branch, using SqlClient types.
				string rowIDFilter = this.filterWhereClause;

				if (rowIDFilter == null || rowIDFilter.Length == 0)
				{
					for (int i=offset; i < offset+length; ++i)
						AddToMappings(i);
				}
				else
				{
					try
					{
						lock(this.rangeList)
						{
							this.rangeList.Clear();

							SqlConnection connection = sqlServerDataStore.ReadConnection;

							lock(connection)
							{
								using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
								{
									using (SqlCommand command = connection.CreateCommand())
									{
										command.Transaction = transaction;
										command.CommandText = "SELECT RowID FROM Prf_CodeTrace Trace WHERE Trace.RowID>" + offset + " AND Trace.RowID<=" + (offset+length) + " AND (" + rowIDFilter + ")";

										using (SqlDataReader reader = command.ExecuteReader())
										{
											while (reader.Read())
											{
												int rowId = reader.GetInt32(0);
												this.rangeList.Add(rowId-1);
											}
										}
									}
								}
							}

							foreach (int rowId in this.rangeList)
								AddToMappings(rowId);

							this.rangeList.Clear();
						}
					}
					catch
					{
					}
				}
			}
		}

		#endregion

		#region Private Helpers
		#region New XML Filter Methods

		/// <summary>
		/// Each enabled filter's clause for the current store type is wrapped in parentheses and
		/// joined with AND, so filters "X" and "Y" give "(X) AND (Y)". Disabled filters and empty
		/// clauses are skipped, and with no SQL store the result is empty.
		/// </summary>
		private void GridFiltersCollectionChanged(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e)
		{
			if (this.suspendGridFiltersCollectionChanged)
				return;

			StringBuilder sb = new StringBuilder();
			string where;

			// Locking the collection keeps it from changing while it is enumerated.
			lock(gridFilters)
			{
				foreach (GridFilter gf in this.gridFilters)
				{
					if (gf.Enabled)
					{
						if (this.sqlServerDataStore != null)
							where = gf.GetSqlWhereClause(typeof(SqlServerDataStoreCode));
						else if (this.fbDataStore != null)
							where = gf.GetSqlWhereClause(typeof(FbDataStoreCode));
						else
							where = string.Empty;

						if (where != null && where.Length > 0)
						{
							if (sb.Length > 0)
								sb.Append(" AND ");

							sb.Append("(");
							sb.Append(where);
							sb.Append(")");
						}
					}
				}
			}

		    // Stored before NotifyFilterChanged, which reads this field to rebuild the where
		    // clause.
		    this.optionalFilterQuery = sb.ToString();

			NotifyFilterChanged();
		}
		#endregion
		#endregion
	}
}
