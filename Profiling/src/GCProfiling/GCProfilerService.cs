using System.IO;

namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// Receives the GC events: the sends and receives of group-communication messages.
	/// </summary>
	public class GCProfilerService : ProfilerService
	{
		private static GCProfilerService publishedService;

		public GCProfilerService(GCProfilerDataStore dataStore) : base(dataStore)
		{
		}

		/// <summary>
		/// The service this process publishes at GCProfilerServiceControl's address.
		/// </summary>
		public static GCProfilerService PublishedService
		{
			get { return publishedService; }
		}

		public void Publish()
		{
			publishedService = this;
			Publish(8256, "GCProfilerService");
		}

		/// <summary>
		/// Whether the profiled processes send GC events; shared by every process on the machine.
		/// </summary>
		public static bool ProfilerEnabledGC
		{
			get { return GetSwitch("GC"); }
			set { SetSwitch("GC", value); }
		}

		public new GCProfilerDataStore DataStore
		{
			get { return (GCProfilerDataStore)base.DataStore; }
		}

		protected override string BufferHeader
		{
			get { return "GC"; }
		}

		public override bool ProfilerEnabled
		{
			get { return ProfilerEnabledGC; }
			set { ProfilerEnabledGC = value; }
		}

		protected override ProfilerData ReadItem(BinaryReader reader, int protocolVersion)
		{
			return GCProfilerData.Read(reader, protocolVersion);
		}

		/// <summary>
		/// There is no GC fast inserter: the events go through the store's Insert.
		/// </summary>
		protected override void FastImport(BinaryReader reader, ImportBufferProgressCallback callback)
		{
			ImportBuffer(reader, callback, false);
		}
	}
}
