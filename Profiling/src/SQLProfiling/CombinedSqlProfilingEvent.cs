/*
 * Carries the profiling data for one executed SQL command: its text, timeout, stack trace, timing,
 * process, thread, database, code blocks, duration and error text. The constructor sets every
 * field, and only TransactionID can change afterwards. IsError works out from the error text
 * whether the command failed and caches that answer on first read. ContainsSubstring searches the
 * readable fields for a piece of text. Write serializes the event to a binary writer as two tagged
 * records.
 */
using System;
using System.IO;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// For passing individual profiling events around.
	/// </summary>
	public class CombinedSqlProfilingEvent : SqlProfilerData
	{
		//Data Members...
		string commandText;
		string rawCommandText;
		int commandTimeout;
		int threadID;
		string stackTrace;
		DateTime startTime;
		string processName;
		Guid operationID;
		Guid[] codeBlocks;
		double duration;
		string errorCondition;
		string transactionID;
		string databaseName;//used to track the name of the database against which the command is executed.

		//Constructors...
		public CombinedSqlProfilingEvent( Guid operationID, string commandText, string rawCommandText, int commandTimeout, string stackTrace, DateTime startTime, string processName, int threadID, Guid[] codeBlocks, double duration, string errorCondition, string transactionID, string databaseName ) 
			: base( SqlProfilerDataType.ExecuteEvent )
		{
			this.operationID = operationID;
			this.commandText = commandText;
			this.rawCommandText = rawCommandText;
			this.commandTimeout = commandTimeout;
			this.stackTrace = stackTrace;
			this.startTime = startTime;
			this.processName = processName;
			this.threadID = threadID;
			this.codeBlocks = codeBlocks;
			this.duration = duration;
			this.errorCondition = errorCondition;
			this.transactionID = transactionID;
			this.databaseName = databaseName;
		}

		//Properties...
		public string CommandText
		{
			get { return commandText; }
		}
		public string RawCommandText
		{
			get { return rawCommandText; }
		}
		public int CommandTimeout
		{
			get { return commandTimeout; }
		}
		public int ThreadID
		{
			get { return threadID; }
		}
		public string StackTrace
		{
			get { return stackTrace; }
		}
		public DateTime StartTime
		{
			get { return startTime; }
		}
		public string ProcessName
		{
			get { return processName; }
		}
		public Guid OperationID
		{
			get { return operationID; }
		}
		public Guid[] CodeBlocks
		{
			get { return codeBlocks; }
		}
		public double Duration
		{
			get { return duration; }
		}
		public string ErrorCondition
		{
			get { return errorCondition; }
		}
		public string TransactionID
		{
			get { return transactionID; }
			set { transactionID = value; }
		}
		public string DatabaseName
		{
			get { return databaseName; }
		}
		internal bool IsError
		{
			get
			{
				// isErrorState stays 0 until the first read, then holds 1 for an error or 2 for no
				// error; a null or empty error text, or one starting with "Return Value", counts
				// as no error.
				if(isErrorState == 0)
				{
					if(errorCondition == null || errorCondition.Length == 0 || errorCondition.StartsWith("Return Value"))
						isErrorState = 2;
					else
						isErrorState = 1;
				}
				return isErrorState == 1;
			}
		}
		int isErrorState;

		public override bool ContainsSubstring(string substring)
		{
			// The match is case-sensitive, and a null commandText, stackTrace, databaseName,
			// processName or errorCondition throws a NullReferenceException here.
			if(	commandText.IndexOf(substring) > -1 ||
				stackTrace.IndexOf(substring) > -1 ||
				databaseName.IndexOf(substring) > -1 ||
				startTime.ToString().IndexOf(substring) > -1 ||
				processName.IndexOf(substring) > -1 ||
				threadID.ToString().IndexOf(substring) > -1 ||
				errorCondition.IndexOf(substring) > -1 )
				return true;

			return false;
		}

		internal void Write(BinaryWriter writer)
		{
			//write out qrecord type
			writer.Write((int)SqlProfilerDataType.ExecuteEvent);

			//write out qrecord
			writer.Write(operationID.ToString());
			writer.Write(commandText);
			writer.Write(rawCommandText);
			writer.Write(commandTimeout);
			writer.Write(stackTrace);
			// The start time is stored as ticks, which keeps full precision but drops the DateTime
			// kind.
			writer.Write(startTime.Ticks);
			writer.Write(processName);
			writer.Write(threadID);
			writer.Write(databaseName);

			//write codeblock count
			if(codeBlocks == null || codeBlocks.Length == 0)
				writer.Write((int)0);
			else
			{
				writer.Write(codeBlocks.Length);
				foreach(Guid block in codeBlocks)
					writer.Write(block.ToString());
			}

			//write out record type
			writer.Write((int)1);

			//write out record
			writer.Write(operationID.ToString());
			writer.Write(duration);
			writer.Write(errorCondition);

		}
	}
}
