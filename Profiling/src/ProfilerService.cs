using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace Brareza.Profiling
{
	/// <summary>
	/// Receives the events of one kind from the profiled processes, counts them, filters them and
	/// stores them, writes them to a buffer file or drops them as its state says. Published over
	/// .NET Remoting, it also takes the remote Start, Stop, Shutdown and Wait commands.
	/// </summary>
	public abstract class ProfilerService : MarshalByRefObject, IProfilerServiceControl, IDisposable
	{
		/// <summary>
		/// Buffer files are written in the import format at this protocol version.
		/// </summary>
		public const int ProtocolVersion = 5;

		private static Hashtable channels = new Hashtable();
		private static Hashtable channelUsers = new Hashtable();
		private static int remoteWaits;

		private IProfilerDataStore dataStore;
		private IFilter[] filters;
		private volatile bool discardData;
		private volatile ServiceBufferState bufferState = ServiceBufferState.Disabled;
		private int backlog;
		private RateTracker rateTracker;
		private QosController qosController;
		private string currentBufferPath;
		private BinaryWriter bufferWriter;
		private object bufferLock = new object();
		private int publishedPort;

		protected ProfilerService(IProfilerDataStore dataStore)
		{
			this.dataStore = dataStore;
			this.rateTracker = new RateTracker(GetType());

			ProfilerCommandLineOptions commandLine = ProfilerApplication.CurrentApplication.CommandLine;
			this.qosController = new QosController(this, commandLine != null && commandLine.ConsoleMode);
		}

		/// <summary>
		/// The header of this kind's buffer files, such as "Code".
		/// </summary>
		protected abstract string BufferHeader { get; }

		/// <summary>
		/// Whether the profiled processes send events of this kind now: the kind's shared switch.
		/// </summary>
		public abstract bool ProfilerEnabled { get; set; }

		/// <summary>
		/// Reads one event of this kind from a buffer; null at the end.
		/// </summary>
		protected abstract ProfilerData ReadItem(BinaryReader reader, int protocolVersion);

		/// <summary>
		/// Turns the events read into what the filters see and the store inserts.
		/// </summary>
		protected virtual ArrayList Combine(ArrayList events)
		{
			return events;
		}

		/// <summary>
		/// Imports a buffer with this kind's fast inserter, which replaces the store's content.
		/// </summary>
		protected abstract void FastImport(BinaryReader reader, ImportBufferProgressCallback callback);

		#region Properties
		public IProfilerDataStore DataStore
		{
			get { return this.dataStore; }
		}

		public IFilter[] Filters
		{
			get { return this.filters; }
			set { this.filters = value; }
		}

		public bool DiscardData
		{
			get { return this.discardData; }
			set { this.discardData = value; }
		}

		internal RateTracker RateTracker
		{
			get { return this.rateTracker; }
		}

		public ServiceBufferState BufferState
		{
			get { return this.bufferState; }
		}

		/// <summary>
		/// Batches of events received and not yet handled.
		/// </summary>
		public int Backlog
		{
			get { return this.backlog; }
		}

		/// <summary>
		/// The buffer file events go to while buffering, or the one the next buffering will use.
		/// </summary>
		public string CurrentBufferPath
		{
			get
			{
				lock (this.bufferLock)
				{
					if (this.currentBufferPath == null)
					{
						this.currentBufferPath = NewBufferPath();
					}
					return this.currentBufferPath;
				}
			}
		}
		#endregion

		#region Receiving
		/// <summary>
		/// Takes events from a profiled process, in the buffer item format of this kind.
		/// </summary>
		public void ReceiveEvents(byte[] data)
		{
			if (!ProfilerEnabled || data == null || data.Length == 0)
			{
				return;
			}

			Interlocked.Increment(ref this.backlog);
			try
			{
				ArrayList events = Read(new BinaryReader(new MemoryStream(data, false)), ProtocolVersion, int.MaxValue);
				this.rateTracker.Notify(events.Count);

				if (this.discardData)
				{
					return;
				}

				lock (this.bufferLock)
				{
					if (this.bufferWriter != null)
					{
						this.bufferWriter.Write(data);
						this.bufferWriter.Flush();
						return;
					}
				}

				Store(events);
			}
			finally
			{
				Interlocked.Decrement(ref this.backlog);
			}
		}

		/// <summary>
		/// Reads up to limit events, stopping at the end of the stream or at an item it can't read.
		/// </summary>
		private ArrayList Read(BinaryReader reader, int protocolVersion, int limit)
		{
			ArrayList events = new ArrayList();
			Stream stream = reader.BaseStream;
			while (events.Count < limit && stream.Position < stream.Length)
			{
				ProfilerData item = ReadItem(reader, protocolVersion);
				if (item == null)
				{
					break;
				}
				events.Add(item);
			}
			return events;
		}

		/// <summary>
		/// Runs each event through the filters in turn: Deny drops it, Allow keeps it, Passthrough
		/// leaves it to the next filter, and an event no filter decides is kept.
		/// </summary>
		private void Store(ArrayList events)
		{
			events = Combine(events);
			IFilter[] filters = this.filters;
			ArrayList passed = new ArrayList(events.Count);
			foreach (ProfilerData item in events)
			{
				FilterMatch match = FilterMatch.Passthrough;
				if (filters != null)
				{
					foreach (IFilter filter in filters)
					{
						match = filter.IsMatch(item);
						if (match != FilterMatch.Passthrough)
						{
							break;
						}
					}
				}

				if (match != FilterMatch.Deny)
				{
					passed.Add(item);
				}
			}

			if (passed.Count > 0)
			{
				this.dataStore.Insert(passed);
			}
		}
		#endregion

		#region Buffering
		private string NewBufferPath()
		{
			string folder = null;
			ProfilerCommandLineOptions commandLine = ProfilerApplication.CurrentApplication.CommandLine;
			if (commandLine != null)
			{
				folder = commandLine.ZeroImpactPath;
			}
			if (folder == null || folder.Length == 0)
			{
				folder = Environment.CurrentDirectory;
			}
			string name = BufferHeader + " " + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
			string path = Path.Combine(folder, name + ".prfbuffer");
			for (int n = 1; File.Exists(path); n++)
			{
				path = Path.Combine(folder, name + " [" + n + "].prfbuffer");
			}
			return path;
		}

		private string OpenBuffer(ServiceBufferState state)
		{
			lock (this.bufferLock)
			{
				if (this.bufferWriter == null)
				{
					string path = CurrentBufferPath;
					this.bufferWriter = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
					this.bufferWriter.Write(BufferHeader + ":0:" + ProtocolVersion);
					this.bufferWriter.Flush();
				}
				this.bufferState = state;
				return this.currentBufferPath;
			}
		}

		private string CloseBuffer()
		{
			lock (this.bufferLock)
			{
				string path = null;
				if (this.bufferWriter != null)
				{
					this.bufferWriter.Close();
					this.bufferWriter = null;
					path = this.currentBufferPath;
					this.currentBufferPath = null;
				}
				this.bufferState = ServiceBufferState.Disabled;
				return path;
			}
		}

		/// <summary>
		/// Sends the events to disk while the store can't keep up.
		/// </summary>
		public void EnableBuffer()
		{
			OpenBuffer(ServiceBufferState.Enabled);
		}

		/// <summary>
		/// Sends the events to the store again and adds what the buffer held.
		/// </summary>
		public void DisableBuffer()
		{
			string path = CloseBuffer();
			if (path != null)
			{
				ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						ImportBuffer(path, null, false);
						File.Delete(path);
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex.ToString());
					}
				});
			}
		}

		/// <summary>
		/// Sends every event to a buffer file, which is imported later; returns its path.
		/// </summary>
		public string EnableZeroImpact()
		{
			return OpenBuffer(ServiceBufferState.ZeroImpact);
		}

		public void DisableZeroImpact()
		{
			CloseBuffer();
		}
		#endregion

		#region Import
		/// <summary>
		/// Imports a buffer file of this kind. The fast inserter replaces the store's content; the
		/// other path adds the events through the filters.
		/// </summary>
		public void ImportBuffer(string path, ImportBufferProgressCallback callback, bool useFastInserter)
		{
			using (BinaryReader reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				ImportBuffer(reader, callback, useFastInserter);
			}
		}

		/// <summary>
		/// Imports the section of this kind that starts at the reader's position.
		/// </summary>
		public void ImportBuffer(BinaryReader reader, ImportBufferProgressCallback callback, bool useFastInserter)
		{
			if (useFastInserter)
			{
				FastImport(reader, callback);
				return;
			}

			int protocolVersion = ReadHeader(reader.ReadString());
			Stream stream = reader.BaseStream;
			while (true)
			{
				ArrayList events = Read(reader, protocolVersion, 2000);
				if (events.Count == 0)
				{
					break;
				}
				Store(events);
				if (callback != null)
				{
					callback(stream.Position, stream.Length);
				}
			}
		}

		/// <summary>
		/// A header is this kind's name alone (protocol 0) or the name with ":version" at the end.
		/// </summary>
		private int ReadHeader(string header)
		{
			if (header == BufferHeader)
			{
				return 0;
			}
			if (header.StartsWith(BufferHeader + ":"))
			{
				try
				{
					return int.Parse(header.Substring(header.LastIndexOf(':') + 1));
				}
				catch {}
			}
			throw new Exception("Corrupt buffer file.");
		}

		private delegate void ImportBufferDelegate(string path, ImportBufferProgressCallback callback, bool useFastInserter);

		public IAsyncResult BeginImportBuffer(string path, ImportBufferProgressCallback callback, bool useFastInserter)
		{
			ImportBufferDelegate importBuffer = new ImportBufferDelegate(ImportBuffer);
			return importBuffer.BeginInvoke(path, callback, useFastInserter, null, importBuffer);
		}

		public void EndImportBuffer(IAsyncResult asyncResult)
		{
			((ImportBufferDelegate)asyncResult.AsyncState).EndInvoke(asyncResult);
		}
		#endregion

		#region Remoting
		/// <summary>
		/// Publishes the service at tcp://localhost:port/uri, the address its ProfilerServiceControl
		/// names. A port another program holds leaves the service unpublished.
		/// </summary>
		protected void Publish(int port, string uri)
		{
			try
			{
				lock (channels)
				{
					if (!channels.Contains(port))
					{
						IDictionary properties = new Hashtable();
						properties["name"] = "ProfilerService" + port;
						properties["port"] = port;
						BinaryServerFormatterSinkProvider serverSink = new BinaryServerFormatterSinkProvider();
						serverSink.TypeFilterLevel = TypeFilterLevel.Full;
						TcpChannel channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverSink);
						ChannelServices.RegisterChannel(channel, false);
						channels[port] = channel;
					}
				}
				RemotingServices.Marshal(this, uri);
				lock (channels)
				{
					channelUsers[port] = channelUsers.Contains(port) ? (int)channelUsers[port] + 1 : 1;
				}
				this.publishedPort = port;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Failed to publish " + uri + ": " + ex.Message);
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Start()
		{
			ProfilerApplication.CurrentApplication.RequestStart();
		}

		public void Stop()
		{
			ProfilerApplication.CurrentApplication.RequestStop();
		}

		public void Shutdown()
		{
			ProfilerApplication.CurrentApplication.RequestShutdown();
		}

		/// <summary>
		/// Returns when this instance records its exit code.
		/// </summary>
		public void Wait()
		{
			Interlocked.Increment(ref remoteWaits);
			try
			{
				ProfilerApplication.CurrentApplication.WaitForExit();
			}
			finally
			{
				Interlocked.Decrement(ref remoteWaits);
			}
		}

		/// <summary>
		/// Closes the buffer, withdraws the service from Remoting, frees its port once no service
		/// uses it, and closes the store. A remote Wait is answered once the exit code is set, after
		/// the services are disposed: then the port stays open until the process ends.
		/// </summary>
		public virtual void Dispose()
		{
			CloseBuffer();
			if (this.publishedPort != 0)
			{
				RemotingServices.Disconnect(this);
				lock (channels)
				{
					int users = (int)channelUsers[this.publishedPort] - 1;
					channelUsers[this.publishedPort] = users;
					if (users == 0 && remoteWaits == 0)
					{
						TcpChannel channel = (TcpChannel)channels[this.publishedPort];
						channel.StopListening(null);
						ChannelServices.UnregisterChannel(channel);
						channels.Remove(this.publishedPort);
					}
				}
				this.publishedPort = 0;
			}
			this.dataStore.Dispose();
		}
		#endregion

		#region Shared switches
		/// <summary>
		/// A switch that every process on the machine sees: on while its file exists.
		/// </summary>
		protected static bool GetSwitch(string name)
		{
			return File.Exists(SwitchPath(name));
		}

		protected static void SetSwitch(string name, bool value)
		{
			string path = SwitchPath(name);
			if (value)
			{
				File.WriteAllText(path, string.Empty);
			}
			else
			{
				File.Delete(path);
			}
		}

		private static string SwitchPath(string name)
		{
			return Path.Combine(Path.GetTempPath(), "Brareza Profiler " + name);
		}
		#endregion
	}
}
