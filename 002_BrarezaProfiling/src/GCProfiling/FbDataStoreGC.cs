using System;
using System.Collections;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using System.IO;

namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// Firebird-backed GC data store; storage and retrieval members here return nothing.
	/// </summary>
	public class FbDataStoreGC : GCProfilerDataStore
	{
		RateTracker rateTracker;

		public FbDataStoreGC()
		{
			rateTracker = new RateTracker(typeof(FbDataStoreGC));

			rateTracker.Reset();

			this.Cache = new ProfilerDataStoreCache(this);
		}

		public FirebirdSql.Data.FirebirdClient.FbConnection ReadConnection
		{
			get { return null; }
		}

		public FirebirdSql.Data.FirebirdClient.FbConnection WriteConnection
		{
			get { return null; }
		}

		Hashtable stackTraces = new Hashtable();

		/// <summary>
		/// Opens the embedded ProfilerGC.fdb in the working directory, creating it when missing.
		/// Returns null on any failure.
		/// </summary>
		internal FirebirdSql.Data.FirebirdClient.FbConnection CreateConnection()
		{
			lock (this)
			{
				try
				{
					FbConnectionStringBuilder connectionStringBuilder = new FbConnectionStringBuilder();
					connectionStringBuilder.ServerType = FbServerType.Embedded;
					// The embedded engine here is Firebird 3's client library; without pooling the process can exit.
					connectionStringBuilder.ClientLibrary = "libfbclient.so.2";
					connectionStringBuilder.Pooling = false;
					connectionStringBuilder.Database = "ProfilerGC.fdb";

					FirebirdSql.Data.FirebirdClient.FbConnection con;
					bool initialize = false;

					FileInfo fi = new FileInfo("ProfilerGC.fdb");
					if (fi.Exists)
					{
						try
						{
							con = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionStringBuilder.ToString());
							con.Open();
						}
						catch 
						{
							fi.Delete();
							initialize = true;
							FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase(connectionStringBuilder.ToString(), overwrite: true);
							con = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionStringBuilder.ToString());
							con.Open();
						}
					}
					else
					{
						FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase(connectionStringBuilder.ToString(), overwrite: true);
						con = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionStringBuilder.ToString());
						con.Open();
						initialize = true;
					}

					// Only a database that already existed is checked for schema updates; a new
					// one is already current.
					if (!initialize)
					{
						EnsureSchemaLatest(con);
					}

					return con;
				}
				catch
				{
					return null;
				}
			}
		}

		void EnsureSchemaLatest(FbConnection connection)
		{
		}

		public sealed override void Clear()
		{
		}

		public sealed override void Insert(ICollection data)	
		{
		}

		internal RateTracker RateTracker
		{
			get { return rateTracker; }
		}

		protected virtual void InsertInternal(ICollection data)
		{
			rateTracker.Notify(data.Count);
		}

		internal void UpdateCount()
		{
		}

		internal Guid GetGuid(FirebirdSql.Data.FirebirdClient.FbDataReader reader, int index)
		{
			string s = reader.GetString(index);
			return new Guid(s);
		}

		protected override GCProfilerData[] RetrieveRangeNoCache(int index, int length)
		{
			return null;
		}

		GCProfilerData[] RetrieveRangeNoCacheInternal(int index, int length)
		{
			return new GCProfilerData[0];
		}

		public override GCProfilerData Retrieve(Guid messageID)
		{
			return null;
		}
	}
}
