/*
 * Defines the sink a report writes into: result sets, their columns and their data rows.
 * SqlReport, for one, sets the columns with UpdateColumns and then calls WriteData once per row.
 */
using System;
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	/// <summary>Receives the result sets, columns and rows a report produces.</summary>
	public interface IResultsWriter
	{
		void BeginResultSet( string resultSetName );

		void BeginResultSet( string resultSetName, IDictionary customProperties );

		void EndResultSet();

		void UpdateColumns( params string[] columns );

		/// <summary>
		/// The arrays are parallel: types[i] is the type of columns[i].
		/// </summary>
		void UpdateColumns( string[] columns, Type[] types );

		void UpdateColumns( string[] columns, Type[] types, string[] customFormats );

		void UpdateColumns( string[] columns, Type[] types, string[] customFormats, string[] expressions );

		void UpdateColumns( string[] columns, Type[] types, string[] customFormats, string[] expressions, IDictionary[] customProperties );

		void SetDefaultOrdering( int column, bool ascending );

		/// <summary>
		/// One row, with its values in column order.
		/// </summary>
		void WriteData( params object[] values );
	}
}
