/*
 * Streams the growth of log files in watched directories to TCP clients. Start creates a
 * FileSystemWatcher per directory, and its events and a first pass over existing files put paths
 * on a shared queue. A background process thread takes each path, reads from the offset stored for
 * it in fileDetails to the end, holds back a trailing unfinished event, and hands the bytes to
 * PushData, which sends them to every connected client. A second background thread accepts
 * connections and runs NegotiateClient: a three-byte hello, an optional RSA exchange that delivers
 * a per-client Rijndael key, and an optional password check. Every message on the wire is a 4-byte
 * length followed by the bytes, encrypted per message when the client has a cipher. Port is read
 * only when the listen thread starts, while Encrypted and Password are read at each negotiation.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Brareza.LogViewer
{
	/// <summary>
	/// Once started, it owns two background threads; the lock on this guards only the thread
	/// fields, through Start, Stop and Active.
	/// </summary>
	public class LogFeedSource
	{
		private bool										encrypted;
		private string										passwordHash;
		/// <summary>
		/// Start reads these directories, so paths added after Start take effect only on the next
		/// Start. The list is synchronized because callers can edit it through WatchList.
		/// </summary>
		private ArrayList									watchList = ArrayList.Synchronized(new ArrayList());
		private Thread										listenThread;
		private Thread										processThread;
		private TcpListener									listener;
		/// <summary>
		/// Holds negotiated clients. Every access goes through clients.SyncRoot, because the accept
		/// thread, the process thread and Stop all touch it.
		/// </summary>
		private ArrayList									clients = new ArrayList();
		public  const int									DefaultPort = 7849;
		private int											port = DefaultPort;
		private ArrayList									watchers = new ArrayList();
		/// <summary>
		/// Maps a file's full path to its FileDetails, whose Size is the byte offset already
		/// handled. It is guarded by its SyncRoot because watcher callbacks and the process thread
		/// both use it.
		/// </summary>
		private Hashtable									fileDetails = new Hashtable();
		/// <summary>
		/// Holds paths waiting to be read. Watcher callbacks and Start enqueue, and the process
		/// thread dequeues, coordinated with Monitor on queue.SyncRoot. The same path may appear
		/// several times.
		/// </summary>
		private Queue										queue = new Queue();

		/// <summary>
		/// ProcessFile reuses this buffer for every read instead of allocating one per read.
		/// </summary>
		private byte[]										transferBuffer = new byte[32768];	// 32kb

		// Constructors
		public LogFeedSource()
		{
			string	nsLogDirectory;

			nsLogDirectory = LogMonitor.NSLogDirectory;

			// A null or empty directory from LogMonitor leaves the watch list empty until a caller
			// adds paths.
			if (nsLogDirectory != null && nsLogDirectory.Length > 0)
				this.watchList.Add(nsLogDirectory);
		}

		// Attributes
		public IList WatchList
		{
			get {return this.watchList;}
		}

		protected ArrayList Clients
		{
			get {return(this.clients);}
		}

		public bool Encrypted
		{
			get {return(this.encrypted);}
			set {this.encrypted = value;}
		}

		public string Password
		{
			// Only the SHA-1 hex of the password is kept. Null turns password checking off for
			// later negotiations.
			set {this.passwordHash = value == null ? null : this.GetSHA1(value);}
		}

		public int Port
		{
			get {return(this.port);}
			set {this.port = value;}
		}

		// Methods
		private string GetSHA1(string data)
		{
			SHA1	sha1;

			sha1 = SHA1.Create();

			// Hashes the UTF-16 little-endian bytes of the string, and NegotiateClient hashes the
			// client's password the same way.
			return(ToHexString(sha1.ComputeHash(Encoding.Unicode.GetBytes(data))));
		}

		private static string ToHexString(byte[] data)
		{
			StringBuilder	hexString;

			hexString = new StringBuilder();

			// Writes two uppercase hex digits per byte, so a 20-byte SHA-1 becomes a 40-character
			// string.
			for (int i = 0; i < data.Length; ++i)
				hexString.Append(data[i].ToString("X2"));

			return(hexString.ToString());
		}

		public virtual void Start()
		{
			FileSystemEventHandler	ceh;
			FileSystemEventHandler	deh;
			FileSystemEventHandler	ceh2;
			ErrorEventHandler		eeh;
			RenamedEventHandler		reh;

			// A second call while listenThread is set returns without creating watchers or threads
			// again.
			lock (this)
			{
				if (this.listenThread != null)
					return;

				Trace.WriteLine("Starting feed.");
				Trace.WriteLine("Encrypted: " + (this.encrypted ? "Yes" : "No"));
				Trace.WriteLine("Password Protected: " + (this.passwordHash != null ? "Yes" : "No"));
				Trace.WriteLine("Port: " + this.port);

				foreach (string watchPath in this.watchList)
					Trace.WriteLine("Monitoring: " + watchPath);

				ceh = new FileSystemEventHandler(this.ChangedEventHandler);
				deh = new FileSystemEventHandler(this.CreatedEventHandler);
				ceh2 = new FileSystemEventHandler(this.DeletedEventHandler);
				eeh = new ErrorEventHandler(this.ErrorEventHandler);
				reh = new RenamedEventHandler(this.RenamedEventHandler);
				
				this.watchers.Clear();

				foreach (string watchPath in this.watchList)
				{
					FileSystemWatcher watcher;

					watcher = new FileSystemWatcher(Path.GetFullPath(watchPath), "*.log");
					// At 16 KB, twice the FileSystemWatcher default, the event buffer holds larger
					// bursts of changes before it overflows.
					watcher.InternalBufferSize = 16384;
					watcher.EnableRaisingEvents = true;
					watcher.Changed += ceh;
					watcher.Created += deh;
					watcher.Deleted += ceh2;
					watcher.Error += eeh;
					watcher.Renamed += reh;

					this.watchers.Add(watcher);
				}

				// Background threads do not keep the process alive. Both threads loop until Stop
				// aborts them.
				this.listenThread = new Thread(new ThreadStart(this.AcceptConnections));
				this.listenThread.IsBackground = true;
				this.listenThread.Start();

				this.processThread = new Thread(new ThreadStart(this.ProcessQueue));
				this.processThread.IsBackground = true;
				this.processThread.Start();

				// This runs after the process thread starts, so queued paths are handled at once.
				// Every file in each directory is queued, not only *.log, and a directory that
				// cannot be listed is skipped.
				foreach (string watchPath in this.watchList)
				{
					DirectoryInfo	dir;
					FileInfo[]		files;

					// Pre-queue existing files

					try
					{
						dir = new DirectoryInfo(watchPath);
						files = dir.GetFiles();

						foreach (FileInfo file in files)
							this.QueueForProcessing(file.FullName);
					}
					catch
					{
					}
				}

				Trace.WriteLine("Feed started.");
			}
		}

		public virtual void Stop()
		{
			lock (this)
			{
				if (this.listenThread == null)
					return;

				Trace.WriteLine("Stopping feed.");

				this.processThread.Abort();
				this.listenThread.Abort();
				// Frees the port for the next Start; the aborted thread can't stop it while it waits
				// for a connection.
				this.listener.Stop();

				// Active and the next Start test listenThread to decide whether the feed is
				// running.
				this.processThread = null;
				this.listenThread = null;
			}

			lock (this.clients.SyncRoot)
			{
				foreach (ClientInfo client in this.clients)
					client.Close();
			}

			Trace.WriteLine("Feed stopped.");
		}

		public bool Active
		{
			get
			{
				bool	active;

				lock (this)
				{
					active = this.listenThread != null;
				}

				return(active);
			}
		}

		protected virtual void PushData(byte[] data)
		{
			ArrayList	temp;
			ArrayList	remove;

			// Copies the client list so the network writes happen without holding
			// clients.SyncRoot, and new clients can be added meanwhile. A client added after the
			// copy misses this chunk.
			temp = new ArrayList();

			lock (this.clients.SyncRoot)
				temp.AddRange(this.clients);

			remove = new ArrayList();

			foreach (ClientInfo client in temp)
			{
				// Read while connected: a socket that lost its peer has no end point.
				string endPoint = null;

				try
				{
					endPoint = client.Socket.RemoteEndPoint.ToString();
					// Each client gets the same bytes, encrypted with its own key when it has one.
					SendMessage(client.Stream, data, client.CryptoAlgorithm);
				}
				catch
				{
					// Client lost connection

					Trace.WriteLine(endPoint + ": Disconnected.");
					client.Close();

					// Removal waits until after the loop, because the snapshot is being enumerated
					// and the live list needs its lock.
					remove.Add(client);
				}
			}

			lock (this.clients.SyncRoot)
			{
				foreach (ClientInfo client in remove)
				{
					this.clients.Remove(client);
				}
			}
		}

		protected virtual void AcceptConnections()
		{
			Socket			newClient;
			ClientInfo		client;

			// Allow all local addresses

			listener = new TcpListener(IPAddress.Any, this.port);
			listener.Start();

			// A failure in accept or negotiation is swallowed and the loop goes on to the next
			// connection. Thread.Sleep(0) only yields.
			while (true)
			{
				try
				{
					newClient = listener.AcceptSocket();

					Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Incoming connection.");

					// Negotiation runs on this thread, so connections are handled one at a time. A
					// null result means the client was rejected and already closed.
					client = this.NegotiateClient(newClient);

					if (client != null)
					{
						Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Connection accepted.");

						lock (this.clients.SyncRoot)
							this.clients.Add(client);
					}
				}
				catch
				{
					Thread.Sleep(0);
				}
			}
		}

		internal static void WriteByteArray(Stream s, byte[] data)
		{
			byte[]	dataLength;

			// BitConverter writes the 4-byte length in the machine's byte order (little-endian on
			// common hardware), so the reader must use the same order.
			dataLength = BitConverter.GetBytes(data.Length);
			s.Write(dataLength, 0, dataLength.Length);
			s.Write(data, 0, data.Length);
		}

		internal static byte[] ReadByteArray(Stream s)
		{
			byte[]			dataLength;
			int				length;
			byte[]			data;

			dataLength = ReadFully(s, 4);
			// The length comes from the peer, and ReadFully limits how much it allocates before
			// the data arrives.
			length = BitConverter.ToInt32(dataLength, 0);
			data = ReadFully(s, length);

			return(data);
		}

		internal static byte[] ReadFully(Stream s, int length)
		{
			byte[]		data;
			int			offset;
			int			bytesRead;

			// Grow the buffer as data arrives rather than trusting the declared length up front

			data = new byte[Math.Min(length, 4096)];

			offset = 0;

			while (offset < length)
			{
				// The buffer grows by doubling, capped at length: for 10000 bytes it goes 4096,
				// 8192, 10000. A length of 0 skips the loop and returns an empty array.
				if (offset == data.Length)
					Array.Resize(ref data, (int)Math.Min((long)length, (long)data.Length * 2));

				bytesRead = s.Read(data, offset, data.Length - offset);

				// A Read that returns 0 means the peer closed before sending the declared length.
				if (bytesRead == 0)
					throw new EndOfStreamException();

				offset += bytesRead;
			}

			return(data);
		}

		/// <summary>
		/// Holds everything needed to send to one client. The cipher is null when the feed was not
		/// encrypted at negotiation.
		/// </summary>
		protected class ClientInfo
		{
			private Socket						socket;
			private Stream						stream;
			private SymmetricAlgorithm			cryptoAlgorithm;

			public ClientInfo(Socket socket, Stream stream, SymmetricAlgorithm cryptoAlgorithm)
			{
				this.socket = socket;
				this.stream = stream;
				this.cryptoAlgorithm = cryptoAlgorithm;
			}

			public Socket Socket
			{
				get {return(this.socket);}
			}

			public Stream Stream
			{
				get {return(this.stream);}
			}

			public SymmetricAlgorithm CryptoAlgorithm
			{
				get {return(this.cryptoAlgorithm);}
			}

			public virtual void Close()
			{
				try
				{
					// The stream is closed before the socket, and errors are ignored, so Close
					// does not throw on an already broken connection.
					this.stream.Close();
					this.socket.Shutdown(SocketShutdown.Both);
					this.socket.Close();
					if (this.cryptoAlgorithm != null)
						this.cryptoAlgorithm.Clear();
				}
				catch
				{
				}
			}
		}

		protected virtual ClientInfo NegotiateClient(Socket newClient)
		{
			NetworkStream		ns;
			byte[]				hello;
			SymmetricAlgorithm	cryptoAlgorithm;
			byte[]				data;
			string				keyChange;
			RSACryptoServiceProvider	rsa;
			RijndaelManaged		rm;
			byte[]				rmKey;
			byte[]				rmIV;
			byte[]				c_rmKey;
			byte[]				c_rmIV;
			string				passwd;
			string				passwdHash;

			Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Starting negotiation.");

			try
			{
				newClient.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);
				// A client that sends no key or password in time is dropped, so the next one
				// can connect.
				newClient.ReceiveTimeout = 10000;

				// With ownsSocket set to false, closing this stream leaves the socket to the
				// explicit Shutdown and Close calls.
				ns = new NetworkStream(newClient, FileAccess.ReadWrite, false);

				// The hello is protocol byte 1, then 1 or 0 for encryption, then 1 or 0 for a
				// password, which tells the client which of the following steps come next.
				hello = new byte[]{1, (byte)(this.encrypted ? 1 : 0), (byte)(this.passwordHash != null ? 1 : 0)};
				WriteByteArray(ns, hello);

				cryptoAlgorithm = null;

				if (this.encrypted)
				{
					Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Establishing encrypted channel.");

					// The client sends its RSA public key as UTF-8 XML, and the server encrypts
					// with that key only.
					data = ReadByteArray(ns);
					keyChange = Encoding.UTF8.GetString(data);

					// The 1024-bit size applies only until FromXmlString replaces the key with the
					// client's.
					rsa = new RSACryptoServiceProvider(1024);
					rsa.FromXmlString(keyChange);

					rm = new RijndaelManaged();
					rm.KeySize = 256;
					rm.GenerateKey();
					rm.GenerateIV();

					rmKey = rm.Key;
					rmIV = rm.IV;
		
					// Passing false selects PKCS#1 v1.5 padding rather than OAEP.
					c_rmKey = rsa.Encrypt(rmKey, false);
					c_rmIV = rsa.Encrypt(rmIV, false);

					// Clear key material

					Array.Clear(rmKey, 0, rmKey.Length);
					Array.Clear(rmIV, 0, rmIV.Length);
					rsa.Clear();

					// Key and IV go out as two separate length-prefixed messages, key first.
					WriteByteArray(ns, c_rmKey);
					WriteByteArray(ns, c_rmIV);

					cryptoAlgorithm = rm;
				}

				// This step follows the key exchange, so when both are on the password arrives
				// encrypted with the new session key.
				if (this.passwordHash != null)
				{
					Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Requesting password.");

					passwd = ReceiveString(ns, cryptoAlgorithm);
					passwdHash = this.GetSHA1(passwd);

					// Compares hex hashes, never the plain password. A mismatch closes the
					// connection without a reply.
					if (passwdHash != this.passwordHash)
					{
						Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Invalid password.");

						// Wrong password

						try
						{
							ns.Close();
							newClient.Shutdown(SocketShutdown.Both);
							newClient.Close();
						}
						catch
						{
						}

						return(null);
					}

					// An empty message acknowledges the password. When encrypted it still carries
					// one padded block.
					SendMessage(ns, new byte[0], cryptoAlgorithm);
				}

				return(new ClientInfo(newClient, ns, cryptoAlgorithm));
			}
			catch
			{
				// A read timeout, an I/O error or bad key XML ends up here, and the socket is
				// closed without a reply.
				Trace.WriteLine(newClient.RemoteEndPoint.ToString() + ": Negotiation failed.");

				try
				{
					newClient.Shutdown(SocketShutdown.Both);
					newClient.Close();
				}
				catch
				{
				}

				return(null);
			}
		}

		/// <summary>
		/// Each call builds a fresh encryptor from the same key and IV, so each message is a
		/// separate ciphertext that the receiver must decrypt on its own.
		/// </summary>
		internal static void SendMessage(Stream stream, byte[] message, SymmetricAlgorithm cryptoAlgorithm)
		{
			if (cryptoAlgorithm != null)
			{
				using (MemoryStream memStream = new MemoryStream())
				{
					using (CryptoStream encStream = new CryptoStream(memStream, cryptoAlgorithm.CreateEncryptor(), CryptoStreamMode.Write))
					{
						encStream.Write(message, 0, message.Length);
						encStream.FlushFinalBlock();
						// ToArray comes after FlushFinalBlock so that the padded last block is
						// included.
						message = memStream.ToArray();
					}
				}
			}

			WriteByteArray(stream, message);
			stream.Flush();
		}

		internal static byte[] ReceiveMessage(Stream stream, SymmetricAlgorithm cryptoAlgorithm)
		{
			byte[]		message;

			// When encrypted, the length prefix counts ciphertext bytes, not plain bytes.
			message = ReadByteArray(stream);

			if (cryptoAlgorithm != null)
			{
				using (MemoryStream memStream = new MemoryStream())
				{
					using (CryptoStream encStream = new CryptoStream(memStream, cryptoAlgorithm.CreateDecryptor(), CryptoStreamMode.Write))
					{
						encStream.Write(message, 0, message.Length);
						encStream.FlushFinalBlock();
						message = memStream.ToArray();
					}
				}
			}

			return(message);
		}

		internal static void SendString(Stream stream, string s, SymmetricAlgorithm cryptoAlgorithm)
		{
			byte[]		message;

			// NOTE: spec'd to support interop

			message = Encoding.UTF8.GetBytes(s);
			SendMessage(stream, message, cryptoAlgorithm);
		}

		internal static string ReceiveString(Stream stream, SymmetricAlgorithm cryptoAlgorithm)
		{
			byte[]		message;

			message = ReceiveMessage(stream, cryptoAlgorithm);

			return(Encoding.UTF8.GetString(message));
		}

		internal static void SendInt32(Stream stream, int i, SymmetricAlgorithm cryptoAlgorithm)
		{
			byte[]		message;

			// NOTE: spec'd to support interop

			message = BitConverter.GetBytes(i);
			// Sends the integer as 4 bytes in the machine's byte order.
			SendMessage(stream, message, cryptoAlgorithm);
		}

		internal static int ReceiveInt32(Stream stream, SymmetricAlgorithm cryptoAlgorithm)
		{
			byte[]		message;

			message = ReceiveMessage(stream, cryptoAlgorithm);

			// Reads the first four bytes of the message, and a shorter message throws.
			return(BitConverter.ToInt32(message, 0));
		}

		protected virtual void QueueForProcessing(string filePath)
		{
			lock (this.queue.SyncRoot)
			{
				this.queue.Enqueue(filePath);
				// PulseAll wakes the process thread if it is waiting in Monitor.Wait. No check is
				// made for a path already queued.
				Monitor.PulseAll(this.queue.SyncRoot);
			}
		}

		private void ProcessQueue()
		{
			while (true)
			{
				try
				{
					string			filePath;
					FileDetails		fd;

					lock (this.queue.SyncRoot)
					{
						// The while loop checks the count again after each wake-up, so the thread
						// never dequeues from an empty queue.
						while (this.queue.Count == 0)
							Monitor.Wait(this.queue.SyncRoot);

						filePath = (string)this.queue.Dequeue();
					}

					lock (this.fileDetails.SyncRoot)
					{
						// A path with no entry starts at offset 0, so a file first seen while
						// clients are connected is sent from its beginning.
						fd = (FileDetails)this.fileDetails[filePath];

						if (fd == null)
						{
							fd = new FileDetails(filePath);
							this.fileDetails[filePath] = fd;
						}
					}

					// Size changes only when ProcessFile returns. If it throws, the old offset
					// stays and the next event for that path retries from there.
					fd.Size = this.ProcessFile(filePath, fd.Size);
				}
				catch
				{
					Thread.Sleep(0);
				}
			}
		}

		protected virtual long ProcessFile(string filePath, long startOffset)
		{
			MemoryStream	outputStream;
			FileStream		fileStream;
			int				bufferLength;
			long			offset;
			long			remainder;
			byte[]			data;
			int				unfinished;

			lock (this.clients.SyncRoot)
			{
				// With no clients the offset jumps to the current length, so text written while
				// nobody listens is never sent later.
				if (this.clients.Count == 0)
				{
					FileInfo		fileInfo;

					// No client to service

					fileInfo = new FileInfo(filePath);
					return(fileInfo.Length);
				}
			}

			outputStream = new MemoryStream();

			fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

			try
			{
				// If the file shrank below the saved offset, the position stays at 0 and the whole
				// file is read again: saved 5000, length 1200, so 1200 bytes are sent.
				if (startOffset <= fileStream.Length)
					fileStream.Position = startOffset;

				while (true)
				{
					remainder = fileStream.Length - fileStream.Position;

					if (remainder <= 0)
						break;

					// Reads in pieces of up to 32 KB, and the loop ends once the position reaches
					// the file's current length.
					bufferLength = fileStream.Read(this.transferBuffer, 0, (int)Math.Min(remainder, this.transferBuffer.LongLength));

					if (bufferLength == 0)
						break;

					outputStream.Write(this.transferBuffer, 0, bufferLength);
				}

				offset = fileStream.Position;
			}
			finally
			{
				if (fileStream != null)
					fileStream.Dispose();
			}

			// An event still being written is held back, and sent whole with the next change.
			data = outputStream.ToArray();
			// Example: 1000 bytes are read and end in a 40-byte partial event, so 960 bytes are
			// pushed and the offset drops by 40, and the next read starts at that event. The count
			// is taken in UTF-8 bytes to match file offsets.
			unfinished = Encoding.UTF8.GetByteCount(LogMonitor.UnfinishedEvent(Encoding.UTF8.GetString(data)));
			offset -= unfinished;
			Array.Resize(ref data, data.Length - unfinished);

			PushData(data);

			return(offset);
		}

		/// <summary>
		/// Per-file state, keyed by path. ProcessQueue uses Size as the offset up to which the file
		/// was already handled.
		/// </summary>
		private class FileDetails
		{
			// Fields
			private string		filePath;
			private long		size;

			// Constructors
			public FileDetails(string filePath)
			{
				this.filePath = filePath;
				this.size = 0L;
			}

			// Methods
			public void Update()
			{
				FileInfo	fileInfo;

				fileInfo = new FileInfo(this.filePath);
				this.size = fileInfo.Length;
			}

			public void Rename(string newFilePath)
			{
				this.filePath = newFilePath;
			}

			// Attributes
			public string FilePath
			{
				get {return(this.filePath);}
			}

			public long Size
			{
				get {return(this.size);}
				set {this.size = value;}
			}

			public override bool Equals(object obj)
			{
				FileDetails		other;

				if (obj == null)
					return(false);

				if (this == obj)
					return(true);

				other = obj as FileDetails;

				if (other == null)
					return(false);

				// Equality and the hash code depend only on the path.
				return(this.filePath == other.filePath);
			}

			public override int GetHashCode()
			{
				return(this.filePath.GetHashCode());
			}
		}

		/// <summary>
		/// Both change and creation only queue the path, and the reading happens on the process
		/// thread.
		/// </summary>
		private void ChangedEventHandler(object sender, FileSystemEventArgs e)
		{
			this.QueueForProcessing(e.FullPath);
		}

		private void CreatedEventHandler(object sender, FileSystemEventArgs e)
		{
			this.QueueForProcessing(e.FullPath);
		}

		private void DeletedEventHandler(object sender, FileSystemEventArgs e)
		{
			// Dropping the entry means a file recreated under the same name is read from offset 0.
			lock (this.fileDetails.SyncRoot)
				this.fileDetails.Remove(e.FullPath);
		}

		private void ErrorEventHandler(object sender, ErrorEventArgs e)
		{
		}

		/// <summary>
		/// Moves the offset to the new name so a renamed log is not resent from the start. If the
		/// old path was not tracked, nothing changes and the new name starts at 0.
		/// </summary>
		private void RenamedEventHandler(object sender, RenamedEventArgs e)
		{
			FileDetails		fd;

			lock (this.fileDetails.SyncRoot)
			{
				fd = (FileDetails)this.fileDetails[e.OldFullPath];

				if (fd == null)
					return;

				this.fileDetails.Remove(e.OldFullPath);
				fd.Rename(e.FullPath);
				this.fileDetails[e.FullPath] = fd;
			}
		}
	}
}
