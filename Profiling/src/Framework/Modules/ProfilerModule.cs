using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.CodeProfiling.Filters;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.SQLProfiling.Filters;
using Brareza.Profiling.GCProfiling;

namespace Brareza.Profiling.Framework.Modules
{
	/// <summary>
	/// The profiling core: the active project, the data stores and the services that fill them.
	/// </summary>
	public partial class ProfilerModule
	{
		public const string ModuleName = "Profiler";

		private Project activeProject;
		private PassthroughCodeFilter passthroughFilter = new PassthroughCodeFilter();
		private CodeProfilerDataStore codeStore;
		private SqlProfilerDataStore sqlStore;
		private GCProfilerDataStore gcStore;

		/// <summary>
		/// The published services by the header of their buffers: Code, SQL and GC.
		/// </summary>
		private Hashtable services = new Hashtable();

		/// <summary>
		/// Opens the stores, on SQL Server when it is available and the command line does not ask
		/// for the local database, else on embedded Firebird; then publishes the services and loads
		/// the default project, or starts a new one.
		/// </summary>
		public virtual void Initialize()
		{
			if (this.codeStore != null) return;

			ProfilerCommandLineOptions commandLine = ProfilerApplication.CurrentApplication.CommandLine;
			bool forceLocalDB = commandLine != null && commandLine.ForceLocalDB;
			if (!forceLocalDB && SqlServerDataStoreSql.SqlServerAvailable)
			{
				Trace.WriteLine("Using the SQL Server data stores.");
				this.codeStore = new SqlServerDataStoreCode();
				this.sqlStore = new SqlServerDataStoreSql();
				this.gcStore = new SqlServerDataStoreGC();
			}
			else
			{
				Trace.WriteLine("Using the embedded Firebird data stores.");
				this.codeStore = new FbDataStoreCode();
				this.sqlStore = new FbDataStoreSql();
				this.gcStore = new FbDataStoreGC();
			}

			CodeProfilerService codeService = new CodeProfilerService(this.codeStore);
			codeService.Publish();
			this.services["Code"] = codeService;
			SqlProfilerService sqlService = new SqlProfilerService(this.sqlStore);
			sqlService.Publish();
			this.services["SQL"] = sqlService;
			GCProfilerService gcService = new GCProfilerService(this.gcStore);
			gcService.Publish();
			this.services["GC"] = gcService;

			if (!File.Exists(DefaultProjectPath) || !LoadProject(DefaultProjectPath))
			{
				NewProject();
			}
		}

		#region Stores
		public CodeProfilerDataStore CodeStore
		{
			get { return this.codeStore; }
		}

		public SqlProfilerDataStore SqlStore
		{
			get { return this.sqlStore; }
		}

		public GCProfilerDataStore GCStore
		{
			get { return this.gcStore; }
		}

		/// <summary>
		/// The read connections of the SQL, code and GC stores.
		/// </summary>
		public void GetConnections(out IDbConnection sqlConnection, out IDbConnection codeConnection, out IDbConnection gcConnection)
		{
			if (this.sqlStore is FbDataStoreSql)
			{
				sqlConnection = ((FbDataStoreSql)this.sqlStore).ReadConnection;
				codeConnection = ((FbDataStoreCode)this.codeStore).ReadConnection;
				gcConnection = ((FbDataStoreGC)this.gcStore).ReadConnection;
			}
			else
			{
				sqlConnection = ((SqlServerDataStoreSql)this.sqlStore).ReadConnection;
				codeConnection = ((SqlServerDataStoreCode)this.codeStore).ReadConnection;
				gcConnection = ((SqlServerDataStoreGC)this.gcStore).ReadConnection;
			}
		}
		#endregion

		#region Projects
		public Project ActiveProject
		{
			get { return this.activeProject; }
		}

		/// <summary>
		/// The project a new project saves to; the next start loads it again.
		/// </summary>
		private static string DefaultProjectPath
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Default.apr"); }
		}

		/// <summary>
		/// Starts an empty project that saves to Default.apr in the application folder.
		/// </summary>
		public virtual void NewProject()
		{
			Project project = new Project();
			project.Path = DefaultProjectPath;
			Activate(project);
		}

		/// <summary>
		/// Loads a project and applies its filters and counters; a project that fails to load
		/// leaves the active one in place.
		/// </summary>
		public virtual bool LoadProject(string path)
		{
			Project project = new Project();
			if (!project.Load(path))
			{
				return false;
			}
			Activate(project);
			return true;
		}

		public virtual bool SaveProject()
		{
			return this.activeProject != null && this.activeProject.Save();
		}

		public virtual bool SaveProject(string path)
		{
			return this.activeProject != null && this.activeProject.Save(path);
		}

		private void Activate(Project project)
		{
			this.activeProject = project;

			if (CodeProfilerService.PublishedService != null)
			{
				CodeProfilerService.PublishedService.PerformanceCounters = project.CodePerformanceCounters;
			}
			if (SqlProfilerService.PublishedService != null)
			{
				SqlProfilerService.PublishedService.PerformanceCounters = project.SqlPerformanceCounters;
			}

			NotifyCodeFiltersChanged();
			NotifySqlFiltersChanged();
			NotifyGCFiltersChanged();
		}
		#endregion

		#region Filters
		/// <summary>
		/// Records the categories of the code events that pass; the code service runs it first.
		/// </summary>
		public PassthroughCodeFilter PassthroughFilter
		{
			get { return this.passthroughFilter; }
		}

		/// <summary>
		/// Hands the active project's category filters to the code service.
		/// </summary>
		public virtual void NotifyCodeFiltersChanged()
		{
			Project project = this.activeProject;
			CodeProfilerService service = CodeProfilerService.PublishedService;
			if (project != null && service != null)
			{
				service.Filters = new IFilter[] {
					this.passthroughFilter,
					new CategoryCodeFilter(project.CodeTraceAllowFilters, project.CodeTraceDisallowFilters,
						project.CodeTraceFilterImplicit, project.CodeTraceFilterTopLevel,
						project.CodeTraceDurationFilter, project.CodeTraceCaptureTopLevel) };
			}
			OnCodeFiltersChanged();
		}

		/// <summary>
		/// Hands the active project's duration, nested, errors-only and expression filters to the
		/// SQL service.
		/// </summary>
		public virtual void NotifySqlFiltersChanged()
		{
			Project project = this.activeProject;
			SqlProfilerService service = SqlProfilerService.PublishedService;
			if (project != null && service != null)
			{
				service.DurationFilter = project.SqlTraceDurationFilter;
				service.NestedSqlFilter = project.SqlTraceNestedSqlFilter;
				service.CaptureOnlyErrors = project.SqlTraceCaptureOnlyErrors;

				ArrayList filters = new ArrayList();
				foreach (string expression in project.SqlTraceFilters)
				{
					try
					{
						filters.Add(new SqlFilter(expression));
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Bad SQL filter (" + expression + "): " + ex.Message);
					}
				}
				service.Filters = (IFilter[])filters.ToArray(typeof(IFilter));
			}
			OnSqlFiltersChanged();
		}

		public virtual void NotifyGCFiltersChanged()
		{
			OnGCFiltersChanged();
		}

		// Carried to the user interface when it is part of the build (ProfilerModule.UI.cs).
		partial void OnCodeFiltersChanged();
		partial void OnSqlFiltersChanged();
		partial void OnGCFiltersChanged();
		#endregion

		#region Profiling
		/// <summary>
		/// Switches on profiling of the kinds asked for.
		/// </summary>
		public virtual void BeginProfiling(bool sql, bool code, bool gc)
		{
			bool[] kinds = new bool[] { code, sql, gc };
			string[] headers = new string[] { "Code", "SQL", "GC" };
			for (int i = 0; i < kinds.Length; i++)
			{
				ProfilerService service = (ProfilerService)this.services[headers[i]];
				if (kinds[i] && service != null) service.ProfilerEnabled = true;
			}
		}

		/// <summary>
		/// Switches off all profiling; with wait set, returns once the services have handled what
		/// they already received.
		/// </summary>
		public virtual void EndProfiling(bool wait)
		{
			foreach (ProfilerService service in this.services.Values)
			{
				service.ProfilerEnabled = false;
			}

			if (wait)
			{
				foreach (ProfilerService service in this.services.Values)
				{
					while (service.Backlog > 0)
					{
						Thread.Sleep(100);
					}
				}
			}
		}
		#endregion

		#region Import
		/// <summary>
		/// Imports a buffer file: a single code, SQL or GC buffer, or an export file whose
		/// "Combined" (code, SQL) or "Enhanced" (count, code, SQL, GC) header gives the offset of
		/// each section, -1 for a missing one.
		/// </summary>
		public virtual void ImportBuffer(string path, ImportBufferProgressCallback callback, bool useFastInserter)
		{
			long codeOffset = -1;
			long sqlOffset = -1;
			long gcOffset = -1;
			byte[] content = File.ReadAllBytes(path);
			using (BinaryReader reader = new BinaryReader(new MemoryStream(content, false)))
			{
				string header = reader.ReadString();
				if (header == "Combined")
				{
					codeOffset = reader.ReadInt64();
					sqlOffset = reader.ReadInt64();
				}
				else if (header == "Enhanced")
				{
					reader.ReadInt64();
					codeOffset = reader.ReadInt64();
					sqlOffset = reader.ReadInt64();
					gcOffset = reader.ReadInt64();
				}
				else if (header.StartsWith("Code"))
				{
					codeOffset = 0;
				}
				else if (header.StartsWith("SQL"))
				{
					sqlOffset = 0;
				}
				else if (header.StartsWith("GC"))
				{
					gcOffset = 0;
				}
				else
				{
					throw new Exception("Corrupt buffer file.");
				}
			}

			long[] offsets = new long[] { codeOffset, sqlOffset, gcOffset };
			string[] headers = new string[] { "Code", "SQL", "GC" };
			for (int i = 0; i < offsets.Length; i++)
			{
				if (offsets[i] < 0) continue;

				ProfilerService service = (ProfilerService)this.services[headers[i]];
				if (service == null)
				{
					throw new NotSupportedException("No " + headers[i] + " service to import into.");
				}

				// A section ends where the next one starts, or at the end of the file.
				long end = content.Length;
				foreach (long offset in offsets)
				{
					if (offset > offsets[i] && offset < end) end = offset;
				}
				MemoryStream section = new MemoryStream(content, (int)offsets[i], (int)(end - offsets[i]), false);
				service.ImportBuffer(new BinaryReader(section), callback, useFastInserter);
			}
		}
		#endregion

		/// <summary>
		/// Runs a command typed in the debug console: status, start or stop.
		/// </summary>
		public virtual void ExecuteDebugCommand(string command)
		{
			switch (command.Trim().ToLower())
			{
				case "status":
					foreach (ProfilerService service in this.services.Values)
					{
						Trace.WriteLine(service.GetType().Name + ": " + service.DataStore.Count + " stored, "
							+ Math.Round(service.RateTracker.Rate, 0) + " items/sec., buffer " + service.BufferState
							+ ", backlog " + service.Backlog + (service.DiscardData ? ", discarding" : string.Empty));
					}
					break;
				case "start":
					BeginProfiling(true, true, true);
					break;
				case "stop":
					EndProfiling(false);
					break;
				default:
					Trace.WriteLine("Unknown command: " + command + " (status, start, stop)");
					break;
			}
		}
	}
}
