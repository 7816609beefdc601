/*
 * Holds one immutable log entry and answers case-insensitive substring searches over its fields.
 * The constructor interns the strings that tend to repeat across many entries. The text that
 * searches run against is built on the first search and then reused.
 */
using System;
using System.Text;

namespace Brareza.LogViewer
{
	public class LogData
	{
		private DateTime	date;
		private string		description;
		private string		module;
		private string		source;
		private string		processName;
		private string		hostName;
		private int			threadID;
		private int			priority;
		private string		fileName;
		private string		dataHash;
		private long		tickCount;
		private int			processID;

		/// <summary>
		/// Lower-cased, pipe-joined text of every field except dataHash; it stays null until the
		/// first ContainsString call.
		/// </summary>
		private string		thisString;


		/// <summary>
		/// Creates a new LogData object.
		/// </summary>
		public LogData(
			DateTime date,
			string description,
			string module,
			string source,
			string processName,
			string hostName,
			int threadID,
			int priority,
			string fileName,
			string dataHash,
			long tickCount,
			int processID)
		{
			this.date = date;
			this.description = description;
			// Interning makes entries from the same module, source, process, host or file share
			// one string instance instead of each holding a copy.
			this.module = string.Intern(module);
			this.source = string.Intern(source);
			this.processName = string.Intern(processName);
			this.hostName = string.Intern(hostName);
			this.threadID = threadID;
			this.priority = priority;
			this.fileName = string.Intern(fileName);
			this.dataHash = dataHash;
			this.tickCount = tickCount;
			this.processID = processID;
		}

		public DateTime Date
		{
			get {return this.date;}
		}

		public string Description
		{
			get {return this.description;}
		}

		public string Module
		{
			get {return this.module;}
		}

		public string Source
		{
			get {return this.source;}
		}

		public string ProcessName
		{
			get {return this.processName;}
		}

		public string HostName
		{
			get {return this.hostName;}
		}

		public int ThreadID
		{
			get {return this.threadID;}
		}

		public int Priority
		{
			get {return this.priority;}
		}

		public string FileName
		{
			get {return this.fileName;}
		}

		public string DataHash
		{
			get {return this.dataHash;}
		}

		public long TickCount
		{
			get {return this.tickCount;}
		}

		public int ProcessID
		{
			get {return this.processID;}
		}

		public virtual bool ContainsString(string s)
		{
			// Checked once without the lock and again inside it, so concurrent first searches
			// build the text only once and later searches take no lock.
			if (this.thisString == null)
			{
				lock (this)
				{
					if (this.thisString == null)
					{
						StringBuilder sb = new StringBuilder();

						sb.Append(this.date.ToString());
						sb.Append("|");
						sb.Append(this.description);
						sb.Append("|");
						sb.Append(this.fileName);
						sb.Append("|");
						sb.Append(this.hostName);
						sb.Append("|");
						sb.Append(this.module);
						sb.Append("|");
						sb.Append(this.priority.ToString());
						sb.Append("|");
						sb.Append(this.processID.ToString());
						sb.Append("|");
						sb.Append(this.processName);
						sb.Append("|");
						sb.Append(this.source);
						sb.Append("|");
						sb.Append(this.threadID.ToString());
						sb.Append("|");
						sb.Append(this.tickCount);

						// Field order here is date, description, fileName, hostName, module,
						// priority, processID, processName, source, threadID, tickCount; because
						// the separators are part of the text, a search such as "|42|" can hit a
						// whole field.
						this.thisString = sb.ToString().ToLower();
					}
				}
			}

			// Both sides are lower-cased, so searching "ERR" matches a description of "Error
			// opening file"; a null argument throws.
			return this.thisString.IndexOf(s.ToLower()) >= 0;
		}
	}
}
