/*
 * Runs one stored SELECT as a hidden report. It finds the connection named by target and, while
 * holding a lock on that connection, reads the result inside a read-committed transaction. It
 * passes the column names, the types and every row to the results writer, reporting progress only
 * at the start and the end.
 */
using System;
using System.Collections;
using System.Data;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// A hidden report of one SELECT run on the connection named by target ("SQL", "Code" or
	/// "GC"); its rows are written as one result set.
	/// </summary>
	[Report( Hidden = true )]
	public class SqlReport : Report
	{
		private const string DefaultName = "Custom Query";

		private string selectQuery;
		private string target;

		public SqlReport( string selectQuery, string target )
		{
			this.selectQuery = selectQuery;
			this.target = target;
		}

		protected override void GetMetadata( out string path, out string name, out string description, out bool hidden )
		{
			// Name and path are both Custom Query; the description is the query text itself.
			path = DefaultName;
			name = DefaultName;
			description = this.selectQuery;
			hidden = true;
		}

		protected override void RunReport( AsyncReportHandle handle, IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback )
		{
			// A missing entry and a value that is not an IDbConnection both end in the exception
			// below.
			IDbConnection connection = connections[ this.target ] as IDbConnection;

			if ( connection == null )
			{
				throw new Exception( "Missing database connection (" + this.target + ")." );
			}

			NotifyCallback( handle, "Running query...", 0, callback );

			// Callers that lock the same connection object take turns on it for the whole
			// transaction.
			lock ( connection )
			{
				IDbTransaction transaction = connection.BeginTransaction( IsolationLevel.ReadCommitted );

				try
				{
					using ( IDbCommand command = connection.CreateCommand() )
					{
						command.Transaction = transaction;
						command.CommandText = this.selectQuery;

						using ( IDataReader reader = command.ExecuteReader() )
						{
							string[] names = new string[ reader.FieldCount ];
							Type[] types = new Type[ reader.FieldCount ];

							for ( int i = 0; i < names.Length; i++ )
							{
								names[ i ] = reader.GetName( i );
								types[ i ] = reader.GetFieldType( i );
							}

							writer.UpdateColumns( names, types );

							while ( reader.Read() )
							{
								// A fresh array is used for each row, so a writer that keeps a
								// row's array never sees it overwritten.
								object[] values = new object[ names.Length ];
								reader.GetValues( values );
								writer.WriteData( values );
							}
						}
					}

					transaction.Commit();
					// Cleared after a successful commit, so the finally block rolls back only when
					// the query, the reading or the commit threw.
					transaction = null;
				}
				finally
				{
					if ( transaction != null )
					{
						transaction.Rollback();
					}
				}
			}

			NotifyCallback( handle, null, 100, callback );
		}
	}
}
