using System;
using System.Collections;
using System.Data;
using System.Threading;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// Base of the reports: BeginRun runs RunReport on a thread of its own, and the name, path and
	/// description come from GetMetadata (by default the type's ReportAttribute).
	/// </summary>
	public abstract class Report : IReport
	{
		/// <summary>One run of a report: its thread, its outcome and its connections.</summary>
		public class AsyncReportHandle : ReportHandle
		{
			private Thread thread;
			private volatile bool complete;
			private Exception error;
			private IDbConnection sqlConnection;

			internal AsyncReportHandle( Report report, IDictionary connections ) : base( report )
			{
				if ( connections != null )
				{
					this.sqlConnection = connections[ "SQL" ] as IDbConnection;
				}
			}

			public IDbConnection SqlConnection
			{
				get { return this.sqlConnection; }
			}

			internal Thread Thread
			{
				get { return this.thread; }
				set { this.thread = value; }
			}

			internal bool Complete
			{
				get { return this.complete; }
				set { this.complete = value; }
			}

			internal Exception Error
			{
				get { return this.error; }
				set { this.error = value; }
			}
		}

		protected Report()
		{
		}

		/// <summary>Reads the report's ReportAttribute; the name is the last segment of its path.</summary>
		protected virtual void GetMetadata( out string path, out string name, out string description, out bool hidden )
		{
			object[] attrs = GetType().GetCustomAttributes( typeof( ReportAttribute ), false );
			ReportAttribute attr = attrs.Length > 0 ? ( ReportAttribute )attrs[ 0 ] : new ReportAttribute();

			path = attr.ReportPath;
			name = path.Substring( path.LastIndexOf( '\\' ) + 1 );
			description = attr.Description;
			hidden = attr.Hidden;
		}

		public string Name
		{
			get
			{
				string path, name, description;
				bool hidden;
				GetMetadata( out path, out name, out description, out hidden );
				return name;
			}
		}

		public string Path
		{
			get
			{
				string path, name, description;
				bool hidden;
				GetMetadata( out path, out name, out description, out hidden );
				return path;
			}
		}

		public string Description
		{
			get
			{
				string path, name, description;
				bool hidden;
				GetMetadata( out path, out name, out description, out hidden );
				return description;
			}
		}

		public bool Hidden
		{
			get
			{
				string path, name, description;
				bool hidden;
				GetMetadata( out path, out name, out description, out hidden );
				return hidden;
			}
		}

		/// <summary>Runs the report; exceptions end the run and are kept for GetError.</summary>
		protected abstract void RunReport( AsyncReportHandle handle, IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback );

		public virtual ReportHandle BeginRun( IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback )
		{
			AsyncReportHandle handle = new AsyncReportHandle( this, connections );

			handle.Thread = new Thread( delegate()
			{
				try
				{
					RunReport( handle, writer, connections, properties, callback );
				}
				catch ( ThreadAbortException e )
				{
					handle.Error = e;
					Thread.ResetAbort();
				}
				catch ( Exception e )
				{
					handle.Error = e;
				}
				finally
				{
					handle.Complete = true;
				}
			} );
			handle.Thread.Name = "Report: " + Name;
			handle.Thread.IsBackground = true;
			handle.Thread.Start();

			return handle;
		}

		public virtual bool IsComplete( ReportHandle handle )
		{
			return ( ( AsyncReportHandle )handle ).Complete;
		}

		/// <summary>Waits for the run to end; an unfinished run is stopped first.</summary>
		public virtual void EndRun( ReportHandle handle )
		{
			AsyncReportHandle asyncHandle = ( AsyncReportHandle )handle;

			if ( !asyncHandle.Complete )
			{
				asyncHandle.Thread.Abort();
			}

			asyncHandle.Thread.Join();
		}

		public virtual Exception GetError( ReportHandle handle )
		{
			return ( ( AsyncReportHandle )handle ).Error;
		}

		protected virtual void NotifyCallback( ReportHandle handle, string status, int percent, ReportProgressCallback callback )
		{
			if ( callback != null )
			{
				callback( handle, status, percent );
			}
		}

		protected void NotifyCallback( ReportHandle handle, int percent, ReportProgressCallback callback )
		{
			NotifyCallback( handle, null, percent, callback );
		}

		/// <summary>The share of done in total, 0 to 100; an empty total counts as done.</summary>
		public static int GetPercent( int done, int total )
		{
			if ( total <= 0 )
			{
				return 100;
			}

			return ( int )Math.Max( 0, Math.Min( 100, ( long )done * 100 / total ) );
		}
	}
}
