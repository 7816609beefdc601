using System;
using System.Collections;
using System.IO;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// Base of the code profiling events, and the reader of the code buffer records that
	/// CombinedCodeProfilingEvent.Write writes.
	/// </summary>
	[Serializable]
	public abstract class CodeProfilerData : ProfilerData
	{
		private const int StartRecord = 1;
		private const int StopRecord = 2;

		/// <summary>
		/// Reads the next record: tag 1 gives a StartProfilingEvent, tag 2 a StopProfilingEvent.
		/// Returns null at the end of the stream; an unknown tag throws InvalidDataException.
		/// </summary>
		public static CodeProfilerData Read(BinaryReader reader, int protocolVersion)
		{
			Stream stream = reader.BaseStream;
			if (stream.CanSeek && stream.Position >= stream.Length)
				return null;

			int dataType = reader.ReadInt32();
			switch (dataType)
			{
			case StartRecord:
				StartProfilingEvent start = new StartProfilingEvent();
				start.ProfilerId = new Guid(reader.ReadString());
				start.MethodName = reader.ReadString();
				start.Category = reader.ReadString();
				start.Subcategory = reader.ReadString();
				start.StackTrace = reader.ReadString();
				start.FunctionParameters = ReadParameters(reader);
				start.AppDomainName = reader.ReadString();
				start.ThreadID = reader.ReadInt32();
				start.ProcessName = reader.ReadString();
				start.UserName = reader.ReadString();
				start.StartDate = new DateTime(reader.ReadInt64());
				start.CallDepth = reader.ReadInt32();
				start.ParentProfilerId = new Guid(reader.ReadString());
				return start;

			case StopRecord:
				StopProfilingEvent stop = new StopProfilingEvent();
				stop.ProfilerId = new Guid(reader.ReadString());
				stop.Duration = reader.ReadDouble();
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					string name = reader.ReadString();
					SubOperationData subOperation = new SubOperationData();
					subOperation.OperationCount = reader.ReadInt32();
					subOperation.OperationDuration = reader.ReadDouble();
					stop.SubOperationDurations[name] = subOperation;
				}
				stop.FunctionParameters = ReadParameters(reader);
				return stop;

			default:
				throw new InvalidDataException("Unknown code record type " + dataType + ".");
			}
		}

		/// <summary>
		/// A count followed by that many name and value pairs.
		/// </summary>
		private static FunctionParameter[] ReadParameters(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			if (count < 0)
				throw new InvalidDataException("Negative parameter count.");

			FunctionParameter[] parameters = new FunctionParameter[count];
			for (int i = 0; i < count; i++)
			{
				string name = reader.ReadString();
				parameters[i] = new FunctionParameter(name, reader.ReadString());
			}
			return parameters;
		}
	}
}
