using System.IO;
using Brareza.Profiling.CodeProfiling.Filters;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// Receives the code events: the starts and stops of the profiled methods.
	/// </summary>
	public class CodeProfilerService : ProfilerService
	{
		private static CodeProfilerService publishedService;
		private PerformanceCounterDefinition[] performanceCounters;

		public CodeProfilerService(CodeProfilerDataStore dataStore) : base(dataStore)
		{
		}

		/// <summary>
		/// The service this process publishes at CodeProfilerServiceControl's address.
		/// </summary>
		public static CodeProfilerService PublishedService
		{
			get { return publishedService; }
		}

		public void Publish()
		{
			publishedService = this;
			Publish(8255, "CodeProfilerService");
		}

		/// <summary>
		/// Whether the profiled processes send code events; shared by every process on the machine.
		/// </summary>
		public static bool ProfilerEnabledCode
		{
			get { return GetSwitch("Code"); }
			set { SetSwitch("Code", value); }
		}

		public new CodeProfilerDataStore DataStore
		{
			get { return (CodeProfilerDataStore)base.DataStore; }
		}

		public PerformanceCounterDefinition[] PerformanceCounters
		{
			get { return this.performanceCounters; }
			set { this.performanceCounters = value; }
		}

		protected override string BufferHeader
		{
			get { return "Code"; }
		}

		public override bool ProfilerEnabled
		{
			get { return ProfilerEnabledCode; }
			set { ProfilerEnabledCode = value; }
		}

		protected override ProfilerData ReadItem(BinaryReader reader, int protocolVersion)
		{
			return CodeProfilerData.Read(reader, protocolVersion);
		}

		/// <summary>
		/// The fast inserters drop the calls shorter than the code duration filter (-y), which is
		/// the first CategoryCodeFilter's.
		/// </summary>
		protected override void FastImport(BinaryReader reader, ImportBufferProgressCallback callback)
		{
			double durationFilter = -1;
			foreach (IFilter filter in Filters ?? new IFilter[0])
			{
				CategoryCodeFilter categoryFilter = filter as CategoryCodeFilter;
				if (categoryFilter != null)
				{
					durationFilter = categoryFilter.DurationFilter;
					break;
				}
			}

			FbDataStoreCode fbStore = DataStore as FbDataStoreCode;
			if (fbStore != null)
			{
				FbFastInserter inserter = new FbFastInserter(reader, fbStore);
				inserter.DurationFilter = durationFilter;
				inserter.Run(callback);
			}
			else
			{
				SqlServerFastInserter inserter = new SqlServerFastInserter(reader, (SqlServerDataStoreCode)DataStore);
				inserter.DurationFilter = durationFilter;
				inserter.Run(callback);
			}
		}
	}
}
