/*
 * Collects report output into a DataSet, one DataTable for each result set, handing the column and
 * row calls to a DataTableResultsWriter for the table currently open. A table is created on
 * demand: any column, ordering or data call made while no result set is open starts one under the
 * default name. EndResultSet only forgets the current table, so the next write starts a fresh
 * table and earlier tables stay in the DataSet.
 */
using System;
using System.Data;
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	public class DataSetResultsWriter : IResultsWriter
	{
		private DataSet dataSet;
		/// <summary>
		/// Name used for tables opened implicitly by EnsureTableWriter, and also for an unnamed
		/// DataSet.
		/// </summary>
		private string defaultResultSetName;
		/// <summary>
		/// Writer for the open table, or null between result sets.
		/// </summary>
		private DataTableResultsWriter currentTable;

		#region constructors
		public DataSetResultsWriter( DataSet dataSet )
			: this( dataSet, "Results" )
		{
		}

		public DataSetResultsWriter( string defaultResultSetName )
			: this( new DataSet(), defaultResultSetName )
		{
		}

		public DataSetResultsWriter( DataSet dataSet, string defaultResultSetName )
		{
			this.dataSet = dataSet;
			this.defaultResultSetName = defaultResultSetName;

			// change dataset name if it's the default created name
			if ( dataSet != null && dataSet.DataSetName == "NewDataSet" )
			{
				dataSet.DataSetName = defaultResultSetName;
			}
		}

		public DataSetResultsWriter()
			: this( new DataSet() )
		{
		}
		#endregion

		public DataSet DataSet
		{
			get
			{
				return dataSet;
			}
		}

		public DataTable DataTable
		{
			get
			{
				// Null between EndResultSet and the next write or BeginResultSet.
				if ( currentTable == null )
				{
					return null;
				}

				return currentTable.Table;
			}
		}

		/// <summary>
		/// Lazily opens a result set named after defaultResultSetName, so writes with no explicit
		/// BeginResultSet still land in a table.
		/// </summary>
		protected virtual DataTableResultsWriter EnsureTableWriter()
		{
			if ( currentTable == null )
			{
				BeginResultSet( defaultResultSetName );
			}

			return currentTable;
		}

		#region IResultsWriter Members

		public virtual void BeginResultSet( string resultSetName )
		{
			if ( resultSetName == null || resultSetName.Length == 0 )
			{
				// An empty name becomes a positional one, for example "#Table2" when two tables
				// already exist.
				resultSetName = "#Table" + dataSet.Tables.Count;
			}

			string validatedName = resultSetName;
			int j = 0;

			// Duplicate names get a numbered suffix: if "Results" and "Results(1)" both exist, the
			// new table is "Results(2)".
			while ( dataSet.Tables.Contains( validatedName ) )
			{
				j++;
				validatedName = resultSetName + "(" + j + ")";
			}

			DataTable table = dataSet.Tables.Add( validatedName );
			// Each table gets its own GUID in its extended properties, so it can be identified
			// even when its name was changed to avoid a clash.
			table.ExtendedProperties["ID"] = Guid.NewGuid().ToString();

			currentTable = new DataTableResultsWriter( table );
		}

		public virtual void BeginResultSet( string resultSetName, IDictionary customProperties )
		{
			BeginResultSet( resultSetName );

			if ( customProperties != null && customProperties.Count > 0 )
			{
				// write custom columns
				foreach ( DictionaryEntry entry in customProperties )
				{
					// Custom properties are copied after the ID is set, so a custom "ID" entry
					// replaces the generated GUID.
					currentTable.Table.ExtendedProperties[entry.Key] = entry.Value;
				}
			}
		}

		public virtual void EndResultSet()
		{
			currentTable = null;
		}

		public virtual void UpdateColumns( params string[] columns )
		{
			EnsureTableWriter().UpdateColumns( columns, null );
		}

		public virtual void UpdateColumns( string[] columns, Type[] types )
		{
			EnsureTableWriter().UpdateColumns( columns, types );
		}

		public virtual void UpdateColumns( string[] columns, Type[] types, string[] customFormats )
		{
			EnsureTableWriter().UpdateColumns( columns, types, customFormats );
		}

		public virtual void UpdateColumns( string[] columns, Type[] types, string[] customFormats, string[] expressions )
		{
			EnsureTableWriter().UpdateColumns( columns, types, customFormats, expressions );
		}

		public virtual void UpdateColumns( string[] columns, Type[] types, string[] customFormats, string[] expressions, IDictionary[] customProperties )
		{
			EnsureTableWriter().UpdateColumns( columns, types, customFormats, expressions, customProperties );
		}

		public virtual void SetDefaultOrdering( int column, bool ascending )
		{
			EnsureTableWriter().SetDefaultOrdering( column, ascending );
		}

		public virtual void WriteData( params object[] values )
		{
			EnsureTableWriter().WriteData( values );
		}

		#endregion

	}
}
