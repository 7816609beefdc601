using System;
using System.IO;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// Base of the SQL profiling events, and the reader of the SQL buffer records that
	/// CombinedSqlProfilingEvent.Write writes.
	/// </summary>
	[Serializable]
	public abstract class SqlProfilerData : ProfilerData
	{
		private SqlProfilerDataType dataType;

		protected SqlProfilerData(SqlProfilerDataType dataType)
		{
			this.dataType = dataType;
		}

		public SqlProfilerDataType DataType
		{
			get { return this.dataType; }
		}

		/// <summary>
		/// Reads the next record: an ExecuteEvent tag gives a StartOperationEvent, an EndEvent tag
		/// an EndOperationEvent. Returns null at the end of the stream; an unknown tag throws
		/// InvalidDataException.
		/// </summary>
		public static SqlProfilerData Read(BinaryReader reader, int protocolVersion)
		{
			Stream stream = reader.BaseStream;
			if (stream.CanSeek && stream.Position >= stream.Length)
				return null;

			int dataType = reader.ReadInt32();
			switch (dataType)
			{
			case (int)SqlProfilerDataType.ExecuteEvent:
				StartOperationEvent start = new StartOperationEvent();
				start.OperationID = new Guid(reader.ReadString());
				start.CommandText = reader.ReadString();
				start.RawCommandText = reader.ReadString();
				start.CommandTimeout = reader.ReadInt32();
				start.StackTrace = reader.ReadString();
				start.StartTime = new DateTime(reader.ReadInt64());
				start.ProcessName = reader.ReadString();
				start.ThreadID = reader.ReadInt32();
				start.DatabaseName = reader.ReadString();
				int count = reader.ReadInt32();
				if (count < 0)
					throw new InvalidDataException("Negative code block count.");
				Guid[] codeBlocks = new Guid[count];
				for (int i = 0; i < count; i++)
					codeBlocks[i] = new Guid(reader.ReadString());
				start.CodeBlocks = codeBlocks;
				return start;

			case (int)SqlProfilerDataType.EndEvent:
				EndOperationEvent end = new EndOperationEvent();
				end.OperationID = new Guid(reader.ReadString());
				end.Duration = reader.ReadDouble();
				end.ErrorCondition = reader.ReadString();
				return end;

			default:
				throw new InvalidDataException("Unknown SQL record type " + dataType + ".");
			}
		}
	}
}
