/*
 * Narrows the rows of a GC profiling view to those matching a substring and the enabled grid
 * filters. With a SQL Server or Firebird GC store, the filters become a SQL WHERE fragment that
 * FilterRange runs against the trace tables to choose which rows to map. With any other store,
 * FilterRange defers to the base class, and ApplyFilter tests each event's text against the
 * substring. Changes to the substring, the grid filter collection or the override flag all go
 * through NotifyFilterChanged, which rebuilds the WHERE fragment before the base class announces
 * the change.
 */
using System;
using System.Collections;
using FirebirdSql.Data.FirebirdClient;
using System.Data.SqlClient;
using System.Data;

using Brareza.Profiling.Framework.GridFilters;
using System.Text;

namespace Brareza.Profiling.GCProfiling
{
	public class BasicDataStoreTransform : ProfilerDataStoreTransform
	{
		/// <summary>
		/// This class handles all filtering in the profiling tool.
		/// </summary>
		/// <param name="dataStore"></param>
		public BasicDataStoreTransform(IProfilerDataStore dataStore) : base (dataStore)
		{
			this.gridFilters = new Brareza.Profiling.Framework.GridFilters.GridFilterCollection();
			this.gridFilters.CollectionChanged += new GridFilterCollectionChangedEventHandler(GridFiltersCollectionChanged);
			
			// At most one of these casts succeeds. If both are null, no WHERE clause is built and
			// filtering stays in memory.
			sqlServerDataStore = dataStore as SqlServerDataStoreGC;
			fbDataStore = dataStore as FbDataStoreGC;

			// generate the initial where clause (needed for searching and filtering).
			if( (sqlServerDataStore != null) || (fbDataStore != null))
				BuildFilterWhereClause(null);
		}

		/// <summary>
		/// Send-table columns searched for the substring, joined with OR.
		/// </summary>
		static readonly string[] FilterableColumns = new string [] { "Sender", "Designation" };

		protected override bool ApplyFilter (ProfilerData data)
		{
			CombinedGCProfilingEvent combinedData = data as CombinedGCProfilingEvent;

			// If filter is empty then don't test.
			string filter = this.SubstringFilter;
			// Returns true only when a substring is set and the combined event lacks it; a null
			// filter returns false for every event.
			if(filter != null && !combinedData.ContainsSubstring(filter)) return true;

			return false;
		}

		private SqlServerDataStoreGC sqlServerDataStore;
		private FbDataStoreGC fbDataStore;
		private string filterWhereClause = String.Empty;
		/// <summary>
		/// The volatile fields are set by the UI and read again in FilterRange, so each read sees
		/// the latest reference.
		/// </summary>
		private volatile string substringFilter;

		private volatile string optionalFilterQuery;
		private GridFilterCollection gridFilters;

		private bool gridFilterOverride = false;
		private ArrayList rangeList = new ArrayList();

		/// <summary>
		///		Gets or sets the substring filter.
		/// </summary>
		/// <value>String filter or null</value>
		/// <remarks>
		/// Setting this property to a new string has the side effect of
		/// triggering the FilterChanged event.
		/// </remarks>
		public string SubstringFilter
		{
			get
			{
				return substringFilter;
			}
			set
			{
				if (substringFilter != value)
				{
					substringFilter = value;
					NotifyFilterChanged();
				}
			}
		}

		/// <summary>
		///		Gets the optional filter query.  Used for grid filter data.
		/// </summary>
		/// <value>Optional filter query or null</value>
		/// <remarks>The value of this property is provided by grid filtering.</remarks>
		internal string OptionalFilterQuery
		{
			get
			{
				return optionalFilterQuery;
			}
		}

		/// <summary>
		///		Gets the internal collection of grid filters.
		/// </summary>
		/// <value>Access to the internal collection of GridFilters</value>
		internal Brareza.Profiling.Framework.GridFilters.GridFilterCollection GridFilters
		{
			get
			{
				return this.gridFilters;
			}
		}

		internal bool GridFilterOverride
		{
			get
			{
				return this.gridFilterOverride;
			}

			set
			{
				if (this.gridFilterOverride != value)
				{
					this.gridFilterOverride = value;
					this.OnGridFilterOverrideChanged();
					this.NotifyFilterChanged();
				}
			}
		}

		/// <summary>
		///		Occurs when the GridFilterOverride property has changed.
		/// </summary>
		public event EventHandler GridFilterOverrideChanged;

		/// <summary>
		///		Raises the GridFilterOverrideChanged event.
		/// </summary>
		protected virtual void OnGridFilterOverrideChanged ()
		{
			if (this.GridFilterOverrideChanged != null)
				this.GridFilterOverrideChanged (this, EventArgs.Empty);
		}
		

		protected override bool GetApplyTransformInternal ()
		{
			// Filtering applies when a substring is set with ApplyTransform on, or when any grid
			// filter yields a non-empty query, even with ApplyTransform off.
			return (ApplyTransform && substringFilter != null) || (optionalFilterQuery != null && optionalFilterQuery.Length > 0);
		}

		protected override void NotifyFilterChanged ()
		{
			// The clause is rebuilt before the base class raises the change, so a refilter started
			// by that event already queries with the new clause.
			BuildFilterWhereClause(substringFilter);
			base.NotifyFilterChanged();
		}

		private void BuildFilterWhereClause (string substringFilter)
		{
			if (sqlServerDataStore == null && fbDataStore == null)
				return;

			string filter = this.optionalFilterQuery;
			bool hasOptionalFilterQuery = (filter != null && filter.Length > 0);

			StringBuilder sb = new StringBuilder ();
			if (this.ApplyTransform)
			{
				// When grid filters are present and the override is set, the grid query alone is
				// used and the substring is ignored.
				if (hasOptionalFilterQuery == false || this.gridFilterOverride == false)
				{
					StringBuilder stringBuilder = new StringBuilder();

					if (substringFilter != null && substringFilter.Length > 0)
					{
						if (sb.Length > 0) sb.Append (" AND ");

						// Doubling single quotes keeps the text inside the literal; "O'Neil" gives
						// (Sender LIKE '%O''Neil%' OR Designation LIKE '%O''Neil%').
						string filterEscaped = "LIKE '%" + substringFilter.Replace("'","''") + "%'";
						string orPhrase = " OR ";

						stringBuilder.Length = 0;
						foreach(string filterableColumn in FilterableColumns)
						{
							if(stringBuilder.Length > 0) stringBuilder.Append(orPhrase);
							stringBuilder.Append(filterableColumn);
							stringBuilder.Append(" ");
							stringBuilder.Append(filterEscaped);
						}
						stringBuilder.Append(")");
						stringBuilder.Insert(0,"(");
						sb.Append (stringBuilder.ToString());
					}
				}
			}

			if(hasOptionalFilterQuery)
			{
				// With both parts present, the result is "(substring part) AND (grid query)"; the
				// grid query alone is used unwrapped.
				bool perenWrap = false;
				if (sb.Length > 0)
				{
					sb.Append (" AND (");
					perenWrap = true;
				}
				sb.Append(filter);
				if(perenWrap) sb.Append(")");
			}

			if (sb.Length > 0)
				filterWhereClause = sb.ToString();
			else
				filterWhereClause = String.Empty;
		}

		protected override void FilterRange (int offset, int length)
		{
			if (sqlServerDataStore == null && fbDataStore == null)
			{
				base.FilterRange (offset, length);
			}
			else
			{
				if(fbDataStore != null)
				{
					// The clause is read once into a local, so the empty check and the query use
					// the same string even if the filter changes meanwhile.
					string filterWhereClause = this.filterWhereClause; // cheaper than locking
					if (filterWhereClause == null || filterWhereClause.Length == 0)
					{
						// With no clause, every row in the range is mapped: offset 100 and length
						// 50 map indexes 100 to 149.
						for (int rowID = offset; rowID < (offset + length); rowID++) AddToMappings(rowID);
					}
					else
					{
						try
						{
							// Locking rangeList keeps concurrent FilterRange calls from mixing
							// rows in the shared list; locking the connection gives one query at a
							// time on the store's read connection.
							lock(this.rangeList)
							{
								this.rangeList.Clear();
								FbConnection dataConn = fbDataStore.ReadConnection;
								lock (dataConn)
								{
									FbTransaction trans = dataConn.BeginTransaction(IsolationLevel.ReadCommitted);
									try
									{
										FbCommand cmd = dataConn.CreateCommand();
										try
										{
											cmd.Transaction = trans;

											// identify which rows are relevant given the filters, which name the
											// send columns: the same joins as the SQL Server query.
											cmd.CommandText = "SELECT Trace.RowID " +
												"FROM Prf_GCTrace Trace " +
												"JOIN Prf_GCTraceSend Send ON Trace.MessageID = Send.MessageID " +
												"LEFT JOIN Prf_GCViews Views ON Send.DestinationViewHash = Views.Hash " +
												"LEFT JOIN Prf_GCUserData UserData ON Send.UserDataHash = UserData.Hash " +
												"LEFT JOIN Prf_GCHeaders Headers ON Send.HeadersHash = Headers.Hash " +
												"WHERE Trace.RowID>" + offset + " " +
												"AND Trace.RowID<=" + (offset + length) + " " +
												"AND (" + filterWhereClause + ")";

											using (FbDataReader reader = cmd.ExecuteReader())
											{
												while (reader.Read())
												{
													int currentRowID = reader.GetInt32 (0);
													// RowIDs are one-based and the mappings are
													// zero-based: the range RowID 101 to 150 for offset
													// 100 and length 50 becomes indexes 100 to 149,
													// matching the unfiltered branch.
													this.rangeList.Add(currentRowID - 1);
												}
											}
										}
										finally
										{
											cmd.Dispose();
										}
									}
									finally
									{
										trans.Dispose();
									}
								}

								// Mappings are added after the connection lock is released, so the
								// reader and transaction are already disposed.
								foreach(int id in this.rangeList)
								{
									AddToMappings(id);
								}
								this.rangeList.Clear();
							}
						}
						catch
						{
						}
					}
				}
				else if (sqlServerDataStore != null)
				{
					string filterWhereClause = this.filterWhereClause; // cheaper than locking
					if (filterWhereClause == null || filterWhereClause.Length == 0)
					{
						for (int rowID = offset; rowID < (offset + length); rowID++) AddToMappings(rowID);
					}
					else
					{
						// Placeholder {0} is the offset and {1} is offset plus length, so the
						// query covers the same row window as the Firebird query.
						string query = "SELECT Trace.RowID " +
							"FROM Prf_GCTrace Trace " +
							"JOIN Prf_GCTraceSend Send ON Trace.MessageID = Send.MessageID " +
							"LEFT JOIN Prf_GCViews Views ON Send.DestinationViewHash = Views.Hash " +
							"LEFT JOIN Prf_GCUserData UserData ON Send.UserDataHash = UserData.Hash " +
							"LEFT JOIN Prf_GCHeaders Headers ON Send.HeadersHash = Headers.Hash " +
							"WHERE Trace.RowID > {0} " +
							"AND Trace.RowID <= {1}";

						try
						{
							lock(this.rangeList)
							{
								this.rangeList.Clear();
								SqlConnection dataConn = sqlServerDataStore.ReadConnection;
								lock (dataConn)
								{
									SqlTransaction trans = dataConn.BeginTransaction (IsolationLevel.ReadCommitted);
									try
									{
										SqlCommand cmd = dataConn.CreateCommand ();
										try
										{
											cmd.Transaction = trans;

											// identify which rows are relevant given the filters, in row order...
											cmd.CommandText = String.Format (query, offset, offset + length) + " AND (" + filterWhereClause + ") ORDER BY Trace.RowID ASC";

											using (SqlDataReader reader = cmd.ExecuteReader ())
											{
												while (reader.Read ())
												{
													int currentRowID = reader.GetInt32 (0);
													this.rangeList.Add (currentRowID - 1);
												}
											}
										}
										finally
										{
											cmd.Dispose ();
										}
									}
									finally
									{
										trans.Dispose ();
									}
								}

								foreach(int id in this.rangeList)
								{
									AddToMappings(id);
								}
								this.rangeList.Clear();
							}
						}
						catch
						{
						}
					}
				}
			}
		}

		private volatile bool suspendGridFiltersCollectionChanged = false;
		private void GridFiltersCollectionChanged(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e)
		{
			// While this flag is set, collection changes neither rebuild the grid query nor raise
			// a filter change.
			if(this.suspendGridFiltersCollectionChanged == true) return;

			StringBuilder activeFilterQuery = new StringBuilder();

			// Locking the collection keeps it from changing while it is enumerated.
			lock(this.gridFilters)
			{
				foreach(GridFilter filter in this.gridFilters)
				{
					if(filter.Enabled == true)
					{
						string singleFilter;
						if(sqlServerDataStore != null)
						{
							// Each filter builds its SQL for the store type in use. Store types
							// other than these two give no clause.
							singleFilter = filter.GetSqlWhereClause(typeof(SqlServerDataStoreGC));
						}
						else if (fbDataStore != null)
						{
							singleFilter = filter.GetSqlWhereClause(typeof(FbDataStoreGC));
						}
						else
						{
							singleFilter = string.Empty;
						}

						if(singleFilter != null && singleFilter.Length > 0)
						{
							// Clauses are parenthesised and ANDed: filters "A=1" and "B=2" give
							// "(A=1) AND (B=2)", and disabled filters or empty clauses are
							// skipped.
							if(activeFilterQuery.Length > 0) activeFilterQuery.Append(" AND ");
							activeFilterQuery.Append("(");
							activeFilterQuery.Append(singleFilter);
							activeFilterQuery.Append(")");
						}
					}
				}
			}

			// With no enabled clause this is an empty string, which BuildFilterWhereClause and
			// GetApplyTransformInternal treat like null.
			this.optionalFilterQuery = activeFilterQuery.ToString();

			this.NotifyFilterChanged();
		}
	}
}
