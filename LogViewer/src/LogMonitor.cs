/*
 * Watches a list of directories for .log files that hold XML event fragments, parses those events
 * and inserts them into an ILogDataStore. A one-shot System.Threading.Timer drives
 * MonitorCallback, which re-arms the timer after each pass. Most passes re-read only the newest
 * file. Every tenth pass rescans all watched directories breadth first and loads files newest
 * first, up to FileLimit. Per-file state in fileDetails (last write time, byte offset and event
 * index) lets each load resume where the previous one stopped, and Start and Stop both clear it.
 * File, directory and byte-buffer imports run on the thread pool and share the parsing path
 * through ImportString, while static properties read and write the log folder and severity
 * settings in HKLM, trying the native key before its Wow6432Node copy.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Brareza.Diagnostics.Support;
using Brareza.LogViewer.Framework;
using Microsoft.Win32;

namespace Brareza.LogViewer {
	public class LogMonitor {
		#region Private Member Variables

		/// <summary>
		/// Volatile, so a store replaced through DataStore is seen by the timer and thread-pool
		/// callbacks that call Insert on it.
		/// </summary>
		private volatile ILogDataStore dataStore;
		/// <summary>
		/// Directories scanned on major passes; a trailing "*" on an entry forces recursion into
		/// it. Synchronized so callers of WatchList can change it while GetLogDirectories copies
		/// it.
		/// </summary>
		private ArrayList watchList =
				ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Default for whether major passes descend into subdirectories of entries that have no
		/// trailing "*".
		/// </summary>
		private bool recursiveMonitor = true;
		/// <summary>
		/// Delay in milliseconds before the next pass, counted from the end of the previous one,
		/// because the callback re-arms a one-shot timer.
		/// </summary>
		private int monitorPeriod = 500;
		/// <summary>
		/// Maximum number of newest files loaded per major pass, with -1 meaning no limit. It
		/// starts at 0, and with 0 the loading loop in a major pass loads no files, though
		/// mostRecentFile is still set and refreshed by minor passes.
		/// </summary>
		private volatile int fileLimit;
		/// <summary>
		/// Non-null exactly while monitoring is active; Start, Stop and the callbacks read and
		/// write it under lock(this).
		/// </summary>
		private Timer timer;
		/// <summary>
		/// Counts timer passes; every tenth one is a major rescan.
		/// </summary>
		private int callbackCounter;
		/// <summary>
		/// Full path of the newest .log found by the last major pass that found any; while it is
		/// null every pass is a major one.
		/// </summary>
		private string mostRecentFile;
		private LogMonitorEventHandler h;
		private FileTimeComparer fileTimeComparer = new FileTimeComparer();
		/// <summary>
		/// Maps full file path to FileDetails; every access goes through its SyncRoot lock.
		/// </summary>
		private Hashtable fileDetails = new Hashtable();

		#endregion

		#region Construction/Destruction

		/// <summary>
		/// The server folder has a fallback path, so the list normally starts with it; the agent
		/// folder is added only when its registry value exists and is non-empty.
		/// </summary>
		public LogMonitor(ILogDataStore dataStore) {
			this.dataStore = dataStore;
			string d = NSLogDirectory;

			if ((d != null) && (d.Length > 0)) {
				watchList.Add(d);
			}

			d = NSAgentLogDirectory;

			if ((d != null) && (d.Length > 0)) {
				watchList.Add(d);
			}
		}

		#endregion

		#region Static Helper Methods

		#region Server Log Directory

		/// <summary>
		/// Reads FilePath from the server LogFile key, then from its Wow6432Node copy when that
		/// node exists; registry exceptions are traced and the fallback path is returned. The
		/// setter writes only to keys that already exist and never creates them.
		/// </summary>
		internal static string NSLogDirectory {
			get {
				try {
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brareza\eXpress\Event Logging\LogFile", false)) {
						if (key != null) {
							object o = key.GetValue("FilePath");

							if (o != null) {
								return o.ToString();
							}
						}
					}

					// The ternary yields null without a Wow6432Node; using accepts a null resource
					// and skips disposal, and the null check skips the read.
					using (RegistryKey key = RegistrySettings.HasWow6432Node
							? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brareza\eXpress\Event Logging\LogFile", false)
							: null) {
						if (key != null) {
							object o = key.GetValue("FilePath");

							if (o != null) {
								return o.ToString();
							}
						}
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}

				// With no registry value the server folder defaults to "Brareza Logs" under the
				// system directory; the agent folder has no default and returns null.
				return Path.Combine(Environment.SystemDirectory, "Brareza Logs");
			}
			set {
				try {
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brareza\eXpress\Event Logging\LogFile", true)) {
						if (key != null) {
							key.SetValue("FilePath", value);
						}
					}

					if (RegistrySettings.HasWow6432Node) {
						using (RegistryKey key =
								Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brareza\eXpress\Event Logging\LogFile", true)) {
							if (key != null) {
								key.SetValue("FilePath", value);
							}
						}
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}
			}
		}

		#endregion

		#region Agent Log Directory

		/// <summary>
		/// Same two-key lookup as NSLogDirectory, applied to the agent's LogFile key, but returns
		/// null when neither key has FilePath, so the constructor leaves it out.
		/// </summary>
		internal static string NSAgentLogDirectory {
			get {
				try {
					using (RegistryKey key =
							Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brareza\Brareza Agent\Event Logging\LogFile", false)) {
						if (key != null) {
							object o = key.GetValue("FilePath");

							if (o != null) {
								return o.ToString();
							}
						}
					}

					using (RegistryKey key = RegistrySettings.HasWow6432Node
							? Registry.LocalMachine
										.OpenSubKey(@"SOFTWARE\Wow6432Node\Brareza\Brareza Agent\Event Logging\LogFile", false)
							: null) {
						if (key != null) {
							object o = key.GetValue("FilePath");

							if (o != null) {
								return o.ToString();
							}
						}
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}

				return null;
			}
			set {
				try {
					using (RegistryKey key =
							Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brareza\Brareza Agent\Event Logging\LogFile", true)) {
						if (key != null) {
							key.SetValue("FilePath", value);
						}
					}

					if (RegistrySettings.HasWow6432Node) {
						using (RegistryKey key =
								Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brareza\Brareza Agent\Event Logging\LogFile", true)) {
							if (key != null) {
								key.SetValue("FilePath", value);
							}
						}
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}
			}
		}

		#endregion

		#region Log Options

		/// <summary>
		/// Severity is stored as an int and cast to LogOptions; a missing value, or one
		/// Convert.ToInt32 rejects, ends as LogOptions.None.
		/// </summary>
		internal static LogOptions NSLogOptions {
			get {
				try {
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brareza\eXpress\Event Logging\LogFile", false)) {
						if (key != null) {
							object o = key.GetValue("Severity");

							if (o != null) {
								return (LogOptions) Convert.ToInt32(o);
							}
						}
					}

					using (RegistryKey key =
							RegistrySettings.HasWow6432Node
									? Registry.LocalMachine
												.OpenSubKey(@"SOFTWARE\Wow6432Node\Brareza\eXpress\Event Logging\LogFile", false)
									: null) {
						if (key != null) {
							object o = key.GetValue("Severity");

							if (o != null) {
								return (LogOptions) Convert.ToInt32(o);
							}
						}
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}

				return LogOptions.None;
			}
			set {
				try {
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brareza\eXpress\Event Logging\LogFile", true)) {
						if (key != null) {
							key.SetValue("Severity", (int) value);
						}
					}

					if (RegistrySettings.HasWow6432Node) {
						using (RegistryKey key =
								Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brareza\eXpress\Event Logging\LogFile", true)) {
							if (key != null) {
								key.SetValue("Severity", (int) value);
							}
						}
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}
			}
		}

		#endregion

		#endregion

		#region Log Monitoring

		/// <summary>
		/// Returns a copy, so a major pass iterates a fixed array while other threads may change
		/// WatchList.
		/// </summary>
		protected virtual string[] GetLogDirectories() {
			return (string[]) watchList.ToArray(typeof (string));
		}

		/// <summary>
		/// Returns the live synchronized list, not a copy; changes are picked up on the next major
		/// pass.
		/// </summary>
		public IList WatchList {
			get { return watchList; }
		}

		public bool RecursiveMonitor {
			get { return recursiveMonitor; }
			set { recursiveMonitor = value; }
		}

		public ILogDataStore DataStore {
			get { return dataStore; }
			set { dataStore = value; }
		}

		public int MonitorPeriod {
			get { return monitorPeriod; }
			set { monitorPeriod = value; }
		}

		public int FileLimit {
			get { return fileLimit; }
			set { fileLimit = value; }
		}

		/// <summary>
		/// Does nothing if already started. The timer fires at once with no period. MonitorCallback
		/// takes the same lock before doing any work, so fileDetails is cleared before the first
		/// pass, and that first pass loads every file from its start.
		/// </summary>
		public virtual void Start() {
			lock (this) {
				if (timer != null) {
					return;
				}

				timer = new Timer(MonitorCallback, this, 0, Timeout.Infinite);

				lock (fileDetails.SyncRoot) {
					fileDetails.Clear();
				}
			}
		}

		/// <summary>
		/// Setting timer to null under the lock is the signal MonitorCallback and the major pass
		/// check; a file already being loaded is finished, but no further file is started.
		/// </summary>
		public virtual void Stop() {
			lock (this) {
				if (timer == null) {
					return;
				}

				timer.Change(Timeout.Infinite, Timeout.Infinite);
				timer.Dispose();
				timer = null;

				lock (fileDetails.SyncRoot) {
					fileDetails.Clear();
				}
			}
		}

		/// <summary>
		/// Reads timer without taking the lock.
		/// </summary>
		public bool Active {
			get { return timer != null; }
		}

		#endregion

		#region XML Helper Methods

		/// <summary>
		/// Parses text such as "Mar 05 14:07:09", optionally followed by a zone offset such as
		/// "+02:00". The text has no year, so ParseExact fills in the current one and ImportString
		/// later replaces it. A missing node or any parse failure gives defaultValue.
		/// </summary>
		private DateTime GetDateTimeNode(XmlDocument document,
				XmlNode baseNode,
				string nodeName,
				DateTime defaultValue) {
			try {
				XmlNode node = baseNode.SelectSingleNode(nodeName);

				if (node == null) {
					return defaultValue;
				}

				DateTime dt = DateTime.ParseExact(node.InnerText,
						new string[] {
								"MMM dd HH':'mm':'ss",
								"MMM dd HH':'mm':'ss zzz"
						},
						CultureInfo.InvariantCulture,
						DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite |
								DateTimeStyles.AssumeLocal);

				// After this step the Kind is always Local: UTC values are converted, and
				// unspecified ones are relabelled without shifting their ticks.
				if (dt.Kind == DateTimeKind.Utc) {
					dt = dt.ToLocalTime();
				}
				else if (dt.Kind == DateTimeKind.Unspecified) {
					dt = new DateTime(dt.Ticks, DateTimeKind.Local);
				}

				return dt;
			}
			catch {
				return defaultValue;
			}
		}

		private string GetStringNode(XmlDocument document, XmlNode baseNode, string nodeName, string defaultValue) {
			try {
				XmlNode node = baseNode.SelectSingleNode(nodeName);

				if (node == null) {
					return defaultValue;
				}

				return node.InnerText;
			}
			catch {
				return defaultValue;
			}
		}

		/// <summary>
		/// int.Parse uses the current culture; non-numeric or out-of-range text gives defaultValue
		/// instead of an exception.
		/// </summary>
		private int GetInt32Node(XmlDocument document, XmlNode baseNode, string nodeName, int defaultValue) {
			try {
				XmlNode node = baseNode.SelectSingleNode(nodeName);

				if (node == null) {
					return defaultValue;
				}

				return int.Parse(node.InnerText);
			}
			catch {
				return defaultValue;
			}
		}

		private long GetInt64Node(XmlDocument document, XmlNode baseNode, string nodeName, long defaultValue) {
			try {
				XmlNode node = baseNode.SelectSingleNode(nodeName);

				if (node == null) {
					return defaultValue;
				}

				return long.Parse(node.InnerText);
			}
			catch {
				return defaultValue;
			}
		}

		#endregion

		#region Obtaining Unique ID from data

		/// <summary>
		/// Hashes the UTF-16 bytes of data and returns 40 uppercase hex characters, so equal input
		/// strings always give equal event keys.
		/// </summary>
		private string GetSHA1(string data) {
			SHA1 sha1 = SHA1.Create();

			return ToHexString(sha1.ComputeHash(Encoding.Unicode.GetBytes(data)));
		}

		/// <summary>
		/// Two uppercase hex digits per byte; for example, bytes 0x0A and 0xFF become "0AFF".
		/// </summary>
		private static string ToHexString(byte[] data) {
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < data.Length; i++) {
				sb.Append(data[i].ToString("X2"));
			}

			return sb.ToString();
		}

		#endregion

		#region Raw Import

		/// <summary>
		/// Returns at once; the load runs on a pool thread from byte 0 with forced reprocessing,
		/// and any failure is only traced.
		/// </summary>
		public void ImportFile(string filePath) {
			ThreadPool.QueueUserWorkItem(ImportFileCallback, filePath);
		}

		public void ImportData(byte[] data, string sourceFile) {
			ImportData(data, sourceFile, PriorityFilter.All);
		}

		/// <summary>
		/// The filter keeps an event only if its severity shares a bit with the filter value,
		/// unless the filter is PriorityFilter.All.
		/// </summary>
		public void ImportData(byte[] data, string sourceFile, PriorityFilter filter) {
			ThreadPool.QueueUserWorkItem(ImportDataCallback, new object[] {
					data,
					sourceFile,
					filter
			});
		}

		public void ImportDirectory(string path) {
			ThreadPool.QueueUserWorkItem(new WaitCallback(ImportDirectoryCallback), path);
		}

		/// <summary>
		/// Loads every .log in the folder from its start, then recurses depth first into each
		/// subfolder on the same pool thread. Each level has its own catch, so a failing subfolder
		/// stops only its own subtree and the parent goes on with its other children.
		/// </summary>
		private void ImportDirectoryCallback(object state) {
			try {
				DirectoryInfo directory = new DirectoryInfo((string) state);

				FileInfoEx[] files = Brareza.Diagnostics.Support.IOSupport.GetFiles(directory.FullName, "*.log");

				foreach (FileInfoEx file in files) {
					LoadLogFileIncremental(file, true);
				}

				// now dig through child directories...
				DirectoryInfo[] childDirectories = directory.GetDirectories();

				foreach (DirectoryInfo childDirectory in childDirectories) {
					ImportDirectoryCallback(childDirectory.FullName);
				}
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
			}
		}

		#endregion

		#region FileDetails Class

		/// <summary>
		/// Resume state for one file: the write time seen at the last load, the byte offset just
		/// past the last complete event read, and the count of events consumed so far, which feeds
		/// the event keys.
		/// </summary>
		private class FileDetails {
			private string filePath;
			private string fileHash;
			private DateTime lastWriteTime;
			private long position;
			private int positionIndex;

			public FileDetails(string filePath) {
				this.filePath = filePath;
				this.fileHash = string.Empty;
				this.lastWriteTime = DateTime.MinValue;
			}

			/// <summary>
			/// Returns the file's SHA-1 as hex, or an empty string when the file cannot be read.
			/// </summary>
			public static string GetFileHash(string filePath) {
				try {
					SHA1 sha1 = SHA1.Create();

					// don't close the stream ... thats why it is not wrapped in a using block
					return ToHexString(sha1.ComputeHash(File.OpenRead(filePath)));
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());

					return string.Empty;
				}
			}

			public string FilePath { get { return filePath; } }

			public string FileHash { get { return fileHash; } set { fileHash = value; } }

			public DateTime LastWriteTime { get { return lastWriteTime; } set { lastWriteTime = value; } }

			public long Position { get { return position; } set { position = value; } }

			public int PositionIndex { get { return positionIndex; } set { positionIndex = value; } }

			/// <summary>
			/// Equal only when both path and hash match; GetHashCode uses the path alone, which
			/// stays consistent because equal instances share a path.
			/// </summary>
			public override bool Equals(object obj) {
				if (obj == null) {
					return false;
				}

				if (this == obj) {
					return true;
				}

				FileDetails arg = obj as FileDetails;

				if (arg == null) {
					return false;
				}

				return (fileHash == arg.fileHash) && (filePath == arg.filePath);
			}

			public override int GetHashCode() {
				return filePath.GetHashCode();
			}
		}

		#endregion

		#region Log File Loading

		/// <summary>
		/// Skips a file whose write time matches the stored one unless forceReprocess is set. The
		/// stored time is updated under the lock before reading, so a concurrent pass on the same
		/// file treats it as current and returns.
		/// </summary>
		private void LoadLogFileIncremental(FileInfoEx file, bool forceReprocess) {
			FileDetails details;
			string path = file.FullName;

			lock (fileDetails.SyncRoot) {
				details = (FileDetails) fileDetails[path];

				if (details != null) {
					if (!forceReprocess && (details.LastWriteTime == file.LastWriteTime)) {
						return;
					}
				}
				else {
					details = new FileDetails(path);
					fileDetails[path] = details;
				}

				details.LastWriteTime = file.LastWriteTime;
			}

			// With forceReprocess the read restarts at byte 0 and event index 0, so events are
			// keyed from index 0 again.
			long position = forceReprocess ? 0 : details.Position;
			int positionIndex = forceReprocess ? 0 : details.PositionIndex;

			LoadLogFile(file, ref position, ref positionIndex);

			// Position stops before any unfinished trailing event, so a file that ends mid-event
			// also takes this branch: its state is reset, and the next pass rereads it from byte 0
			// and index 0.
			if (position < file.Length) // looks like we read past the file bug
			{
				System.Diagnostics.Trace.WriteLine("Error processing file: " + path);

				lock (fileDetails.SyncRoot) {
					details.LastWriteTime = DateTime.MinValue;
					details.Position = 0;
					details.PositionIndex = 0;
				}
			}
			else {
				lock (fileDetails.SyncRoot) {
					details.PositionIndex = positionIndex;
					details.Position = position;
				}
			}
		}

		private void ImportFileCallback(object state) {
			try {
				FileInfoEx file = new FileInfoEx((string) state);

				LoadLogFileIncremental(file, true);
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// A buffer gets its own event index starting at 0 and uses DateTime.Now as the fallback
		/// time and year; it reads or changes no fileDetails state.
		/// </summary>
		private void ImportDataCallback(object state) {
			try {
				object[] args = (object[]) state;
				string events = Encoding.UTF8.GetString((byte[]) args[0]);
				string fileName = (string) args[1];
				PriorityFilter filter = (PriorityFilter) args[2];

				int positionIndex = 0;

				ImportString(events, fileName, DateTime.Now, filter, ref positionIndex);
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Replaces each char that XML 1.0 forbids with '?', keeping the length unchanged.
		/// Surrogate halves (0xD800 to 0xDFFF) fall in no allowed range, so a character outside the
		/// Basic Multilingual Plane becomes "??".
		/// </summary>
		private string ReplaceBadCharacters(string s) {
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < s.Length; i++) {
				char c = s[i];
				bool isValidChar = false;

				// only legit characters from 0x20 to 0xD7FF, 0xE000 to 0xFFFD, 0x9, 0xA and 0xD are allowed in xml 1.0
				// reference: http://www.w3.org/TR/2004/REC-xml-20040204/#charsets

				if (c == '\t' || c == 0x0A || c == 0x0D) {
					isValidChar = true;
				}
				else if ((c >= 0x20) && (c <= 0xD7FF)) {
					isValidChar = true;
				}
				else if (c >= 0xE000) {
					isValidChar = (c <= 0xFFFD);
				}

				if (isValidChar) {
					sb.Append(c);
				}
				else {
					sb.Append('?');
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Splits the text into chunks that each start at "&lt;event ", then rebuilds each chunk's
		/// source attribute. Text before the first "&lt;event " is dropped, and text with no
		/// "&lt;event " at all gives an empty string.
		/// </summary>
		private string ResolveApostrophes(string s) {
			StringBuilder sb = new StringBuilder();
			int i = 0; // start
			int x = 0; // end

			ArrayList arrSb = new ArrayList();
			x = s.IndexOf("<event ", i);
			i = x;
			int z = 0;

			while ((x = s.IndexOf("<event ", i + 1)) > -1) {
				// Splits the text into chunks each starting at "<event ".
				arrSb.Add(new StringBuilder(s.Substring(i, x - i)));
				i = x;
				z += 1;
			}

			// The last chunk runs from the last "<event " to the end of the text.
			if (i >= 0) {
				arrSb.Add(new StringBuilder(s.Substring(i)));
			}

			StringBuilder sb2 = new StringBuilder();

			for (int y = 0; y < arrSb.Count; y++) {
				i = x = 0;
				i = ((StringBuilder) arrSb[y]).ToString().IndexOf("source=", 0);
				x = ((StringBuilder) arrSb[y]).ToString().IndexOf("module=", i);

				// Takes from 8 chars after "source=" up to 10 chars before "module=". For
				// source='a'b' followed by module=, that span is 13 chars, so 3 are copied
				// ("a'b"). Removing apostrophes leaves "ab", and " source='ab' " replaces the old
				// span.
				sb2.Append(((StringBuilder) arrSb[y]).ToString(), i + 8, x - i - 10);
				sb2 = sb2.Replace("'", string.Empty);
				sb2 = sb2.Replace("&", "&amp;");
				sb2.Insert(0, " source='");
				sb2.Insert(sb2.Length, "' ");

				((StringBuilder) arrSb[y]).Remove(i, x - i).ToString();
				((StringBuilder) arrSb[y]).Insert(i, sb2.ToString());
				sb.Append(((StringBuilder) arrSb[y]).ToString());
				sb2.Length = 0;
			}

			return sb.ToString();
		}

		/// <summary>
		/// The end of the text that holds an event still being written: all after the last
		/// "&lt;/event&gt;", or empty when only white space follows it.
		/// </summary>
		internal static string UnfinishedEvent(string text) {
			// For "<event>a</event>" followed only by a line break, the result is empty; for
			// "<event>a</event><event>b" it is "<event>b"; with no "</event>" at all, the whole
			// text is returned unless it is blank.
			int end = text.LastIndexOf("</event>");
			string tail = end < 0 ? text : text.Substring(end + "</event>".Length);
			return tail.Trim().Length > 0 ? tail : string.Empty;
		}

		/// <summary>
		/// Raises BeginLoad and, from the finally block, EndLoad, even when the file is missing or
		/// reading fails. FileShare.ReadWrite allows reading a log that another process still has
		/// open for writing.
		/// </summary>
		protected virtual void LoadLogFile(FileInfoEx fileInfo, ref long position, ref int positionIndex) {
			string fileName = fileInfo.FullName;

			try {
				OnProgress(fileName, LogMonitorEventType.BeginLoad);

				if (!fileInfo.Exists) {
					return;
				}

				// get file, read it entirely into memory, then close and release it...
				// we pay the price up front a bit but this lets us open and insert
				// and be done with it. note that xml parsers don't like filehandles
				// and we have to open real streams...        
				string events;
				string name = Path.GetFileName(fileName);

				using (StreamReader reader = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8)) {
					// A saved offset at or past the current length, as after truncation or
					// replacement, restarts the read from byte 0 and event index 0.
					if (position < reader.BaseStream.Length) {
						reader.BaseStream.Position = position;
					}
					else {
						position = 0;
						positionIndex = 0;
					}

					events = reader.ReadToEnd();
					// The offset is taken after the last complete event, so the next incremental
					// read begins with an event still being written and the bytes appended since.
					string unfinished = UnfinishedEvent(events);
					// After ReadToEnd the stream sits at the end. If 1,000 bytes were read with a
					// 40-byte unfinished tail, position becomes 960 and only the events before it
					// are parsed.
					position = reader.BaseStream.Position - Encoding.UTF8.GetByteCount(unfinished);
					events = events.Substring(0, events.Length - unfinished.Length);
				}

				ImportString(events, fileName, fileInfo.LastWriteTime, ref positionIndex);
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
			}
			finally {
				OnProgress(fileName, LogMonitorEventType.EndLoad);
			}
		}

		private void ImportString(string events, string fileName, DateTime defaultDateTime, ref int positionIndex) {
			ImportString(events, fileName, defaultDateTime, PriorityFilter.All, ref positionIndex);
		}

		/// <summary>
		/// Wraps the fragments in one &lt;events&gt; root and tries up to three loads: first as
		/// given, then with forbidden characters replaced, then also with source attributes
		/// rewritten. If all three fail, the batch is dropped and positionIndex is left unchanged.
		/// </summary>
		private void ImportString(string events,
				string fileName,
				DateTime defaultDateTime,
				PriorityFilter filter,
				ref int positionIndex) {
			XmlDocument doc = new XmlDocument();
			int defaultYear = defaultDateTime.Year;

			// try parsing it...
			try {
				doc.LoadXml("<events>" + events + "</events>");
			}
			catch {
				// try fixing it
				events = ReplaceBadCharacters(events);

				try {
					doc.LoadXml("<events>" + events + "</events>");
				}
				catch {
					events = ResolveApostrophes(events);

					try {
						doc.LoadXml("<events>" + events + "</events>");
					}
					catch {
						doc = null;
					}
				}
			}

			if (doc != null) {
				ArrayList list = new ArrayList();

				foreach (XmlNode node in doc.SelectNodes("events/event")) {
					try {
						int severity = GetInt32Node(doc, node, "@severity", 0);

						// For example, a severity of 6 passes a filter value of 2 because 6 & 2 is
						// nonzero, while a severity of 4 does not.
						if ((filter == PriorityFilter.All) || ((severity & (int) filter) != 0)) {
							string source = GetStringNode(doc, node, "@source", string.Empty);
							string module = GetStringNode(doc, node, "@module", string.Empty);
							string process = GetStringNode(doc, node, "@process", string.Empty);

							int thread = GetInt32Node(doc, node, "@thread", 0);
							int pid = GetInt32Node(doc, node, "@pid", 0);
							long tickCount = GetInt64Node(doc, node, "@tickCount", 0);
							string hostName = GetStringNode(doc, node, "@hostName", string.Empty);

							DateTime entryTime = GetDateTimeNode(doc,
									node,
									"@date",
									DateTime.MinValue);

							// The year comes from defaultDateTime. With a default time in January
							// of year Y, an entry dated December has a later month and becomes
							// December of Y-1, while a January entry stays in Y. The rebuilt value
							// has Kind Unspecified.
							if (entryTime == DateTime.MinValue) {
								entryTime = defaultDateTime;
							}
							else if (entryTime.Month > defaultDateTime.Month) {
								entryTime = new DateTime(defaultYear - 1, entryTime.Month, entryTime.Day, entryTime.Hour, entryTime.Minute, entryTime.Second, entryTime.Millisecond);
							}
							else {
								entryTime = new DateTime(defaultYear, entryTime.Month, entryTime.Day, entryTime.Hour, entryTime.Minute, entryTime.Second, entryTime.Millisecond);
							}

							// An event element with no child nodes has no FirstChild, so the catch
							// below traces the error and the event is skipped.
							string message = node.FirstChild.InnerText;

							// string.Concat formats entryTime with the current culture. Including
							// positionIndex gives two otherwise identical events at different
							// places in the file different keys.
							string key = GetSHA1(string.Concat(entryTime,
									severity,
									source,
									thread,
									message,
									process,
									tickCount,
									positionIndex.ToString()));

							LogData data = new LogData(entryTime,
									message,
									module,
									source,
									process,
									hostName,
									thread,
									severity,
									fileName,
									key,
									tickCount,
									pid);

							list.Add(data);
						}
					}
					catch (Exception ex) {
						Trace.WriteLine(ex.ToString());
					}

					// Advances for every event element, whether kept, filtered out or failed, so
					// indexes follow the order of events in the file.
					++positionIndex;
				}

				// Insert receives the whole batch in one call, even when the batch is empty.
				dataStore.Insert(list);
			}
		}

		#endregion

		#region File Monitor

		/// <summary>
		/// The one-shot timer is disabled under the lock before work and re-armed afterwards, so
		/// passes never overlap. If Stop ran during a pass, timer is null and nothing is re-armed.
		/// </summary>
		private void MonitorCallback(object state) {
			lock (this) {
				// try to to stop the timer from being re-entrant in the same thread
				if (timer == null) {
					return;
				}

				timer.Change(Timeout.Infinite, Timeout.Infinite);
			}

			try {
				++callbackCounter;

				// The first pass, and any pass while no recent file is known, is major. After
				// that, passes 10, 20 and so on are major and the rest refresh only
				// mostRecentFile.
				if (((callbackCounter % 10) != 0) && (mostRecentFile != null)) {
					MonitorCallbackMinor();
				}
				else {
					MonitorCallbackMajor();
				}
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
			}

			lock (this) {
				// on stop, the start might have already been called   
				if (timer == null) {
					return;
				}

				timer.Change(monitorPeriod, Timeout.Infinite);
			}
		}

		/// <summary>
		/// If the newest file has disappeared, nothing is loaded, and mostRecentFile stays as it is
		/// until the next major pass.
		/// </summary>
		private void MonitorCallbackMinor() {
			// fastest update is of just the most recent file
			FileInfoEx file = new FileInfoEx(mostRecentFile);

			if (file.Exists) {
				LoadLogFileIncremental(file, false);
			}
		}

		/// <summary>
		/// Scans breadth first with a queue. Subdirectories are queued with a trailing "*" so their
		/// own children are scanned too, whatever RecursiveMonitor says.
		/// </summary>
		private void MonitorCallbackMajor() {
			// check the status of the log directory
			string[] directories = GetLogDirectories();

			if ((directories == null) || (directories.Length == 0)) {
				return;
			}

			// now enumerate files in the log directite
			Queue q = new Queue();

			foreach (string directory in directories) {
				q.Enqueue(directory);
			}

			ArrayList list = new ArrayList();

			// do a breadth first enumeration of the directory
			while (q.Count > 0) {
				lock (this) {
					// if in the meantime the timer is stopped, we want to exit promptly
					if (timer == null) {
						break;
					}
				}

				string d = (string) q.Dequeue();
				bool recursive = recursiveMonitor;

				// The "*" is stripped before the path is used.
				if (d.EndsWith("*")) {
					recursive = true;
					d = d.Substring(0, d.Length - 1);
				}

				try {
					DirectoryInfo di = new DirectoryInfo(d);
					DirectoryInfo[] diChildren = di.GetDirectories();

					list.AddRange(Brareza.Diagnostics.Support.IOSupport.GetFiles(di.FullName, "*.log"));

					// don't normally watch sub-directories because we will miss too many files
					// instead of of every 100 ms we will get maybe every 5 seconds
					// unless we have limitted the search to a small subset of files
					// (i.e., we are only monitoring one device)
					//
					try {
						if (recursive) {
							foreach (DirectoryInfo childDirectory in diChildren) {
								lock (this) {
									// if in the meantime the timer is stopped, we want to exit promptly
									if (timer == null) {
										// Returning here, instead of breaking, also skips the sort
										// and load steps below.
										return;
									}
								}

								q.Enqueue(childDirectory.FullName + "*"); // note the "*"
							}
						}
					}
					catch (Exception ex) {
						Trace.WriteLine(ex.ToString());
					}
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.ToString());
				}
			}

			// now sort of filetime
			try {
				// Sorting newest first puts the newest file at index 0 for the minor passes and
				// makes FileLimit keep the newest files; when no files are found, the previous
				// mostRecentFile stays.
				list.Sort(fileTimeComparer);

				// remember most recent...
				if (list.Count > 0) {
					mostRecentFile = ((FileInfoEx) list[0]).FullName;
				}

				for (int i = 0; (i < list.Count) && ((fileLimit == -1) || (i < fileLimit)); ++i)
				{
					lock (this) {
						// if in the meantime the timer is stopped, we want to exit promptly
						if (timer == null) {
							return;
						}
					}

					FileInfoEx file = (FileInfoEx) list[i];

					// ok, do incremental loading based on last write (file size differences) && count
					// so we can just do an initial load on all files
					// and we need to have a state file or table for each log with a hash and a write time
					LoadLogFileIncremental(file, false);
				}
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
			}
		}

		#endregion

		#region FileTimeComparer Class

		/// <summary>
		/// Orders newest first by returning 1 when x is older. When either item is not a
		/// FileInfoEx, it casts both to FileInfo and compares local write times instead of UTC
		/// ones.
		/// </summary>
		private class FileTimeComparer : IComparer {
			#region IComparer Members

			public int Compare(object x, object y) {
				FileInfoEx fi1 = x as FileInfoEx;
				FileInfoEx fi2 = y as FileInfoEx;

				// because files can get deleted between the time we enumerate and try to look at them
				// we _could_ end up with a null pointer... but it shouldn't cause an exception here...
				// and we need this fast

				if ((fi1 != null) && (fi2 != null)) {
					DateTime dt1 = fi1.LastWriteTimeUtc;
					DateTime dt2 = fi2.LastWriteTimeUtc;

					if (dt1 < dt2) {
						return 1;
					}

					if (dt1 > dt2) {
						return -1;
					}

					return 0;
				}

				// we could combine the code paths but then we'd have to do a lot of useless
				// casting back and forth under normal operating circumstances
				FileInfo f1 = (FileInfo) x;
				FileInfo f2 = (FileInfo) y;

				DateTime filetime1 = f1.LastWriteTime;
				DateTime filetime2 = f2.LastWriteTime;

				if (filetime1 < filetime2) {
					return 1;
				}

				if (filetime1 > filetime2) {
					return -1;
				}

				return 0;
			}

			#endregion
		}

		#endregion

		#region Events

		/// <summary>
		/// Synchronized accessors lock the instance, the same lock that Start, Stop and
		/// MonitorCallback use.
		/// </summary>
		public event LogMonitorEventHandler Progress {
			[MethodImpl(MethodImplOptions.Synchronized)] add { h += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { h -= value; }
		}

		/// <summary>
		/// Handlers run on the timer or pool thread that is doing the load, once with BeginLoad and
		/// once with EndLoad for each file.
		/// </summary>
		protected virtual void OnProgress(string logFile, LogMonitorEventType type) {
			if (h != null) {
				h(this, new LogMonitorEventArgs(logFile, type));
			}
		}

		#endregion
	}

	/// <summary>
	/// Carries the full path of the file being loaded and whether its load is beginning or ending.
	/// </summary>
	public class LogMonitorEventArgs : EventArgs {
		private string logFile;
		private LogMonitorEventType type;

		public LogMonitorEventArgs(string logFile, LogMonitorEventType type) {
			this.logFile = logFile;
			this.type = type;
		}

		public string LogFile { get { return logFile; } }

		public LogMonitorEventType Type { get { return type; } }
	}
}
