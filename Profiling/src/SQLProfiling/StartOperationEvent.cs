/*
 * Records the start of one SQL command: the command text in two forms, its timeout, the database,
 * the calling process and thread, a stack trace text, the start time and the enclosing code
 * blocks. Every property is a plain field wrapper with no checks, so null strings and a null
 * CodeBlocks array are kept as given. Because the class is [Serializable], the private field names
 * are part of the serialized form, and renaming one changes what is written and read.
 */
using System;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// A SQL command began. CodeBlocks lists the code calls it runs in, innermost first.
	/// </summary>
	[Serializable]
	public class StartOperationEvent : SqlProfilerData
	{
		private Guid operationID;
		private string commandText;
		private string rawCommandText;
		private int commandTimeout;
		private string stackTrace;
		private DateTime startTime;
		private string processName;
		private int threadID;
		/// <summary>
		/// Kept exactly as assigned; the setter does not copy the array, so later changes to it by
		/// the caller show through.
		/// </summary>
		private Guid[] codeBlocks;
		private string databaseName;

		/// <summary>
		/// Tags every instance as ExecuteEvent through the base constructor.
		/// </summary>
		public StartOperationEvent() : base(SqlProfilerDataType.ExecuteEvent)
		{
		}

		public Guid OperationID
		{
			get { return this.operationID; }
			set { this.operationID = value; }
		}

		public string CommandText
		{
			get { return this.commandText; }
			set { this.commandText = value; }
		}

		public string RawCommandText
		{
			get { return this.rawCommandText; }
			set { this.rawCommandText = value; }
		}

		public int CommandTimeout
		{
			get { return this.commandTimeout; }
			set { this.commandTimeout = value; }
		}

		public string StackTrace
		{
			get { return this.stackTrace; }
			set { this.stackTrace = value; }
		}

		public DateTime StartTime
		{
			get { return this.startTime; }
			set { this.startTime = value; }
		}

		public string ProcessName
		{
			get { return this.processName; }
			set { this.processName = value; }
		}

		public int ThreadID
		{
			get { return this.threadID; }
			set { this.threadID = value; }
		}

		public Guid[] CodeBlocks
		{
			get { return this.codeBlocks; }
			set { this.codeBlocks = value; }
		}

		public string DatabaseName
		{
			get { return this.databaseName; }
			set { this.databaseName = value; }
		}
	}
}
