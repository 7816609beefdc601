using System;
using System.IO;

namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// Base of the group-communication events, all of one message (MessageID), and the reader of
	/// the GC buffer records that CombinedGCProfilingEvent.Write writes.
	/// </summary>
	[Serializable]
	public abstract class GCProfilerData : ProfilerData
	{
		private GCProfilerDataType dataType;
		private Guid messageID;

		protected GCProfilerData(GCProfilerDataType dataType)
		{
			this.dataType = dataType;
		}

		public GCProfilerDataType DataType
		{
			get { return this.dataType; }
		}

		public Guid MessageID
		{
			get { return this.messageID; }
			set { this.messageID = value; }
		}

		/// <summary>
		/// Reads the next record: a Send tag gives a SendEvent, a Receive tag a ReceiveEvent.
		/// Returns null at the end of the stream; an unknown tag throws InvalidDataException.
		/// </summary>
		public static GCProfilerData Read(BinaryReader reader, int protocolVersion)
		{
			Stream stream = reader.BaseStream;
			if (stream.CanSeek && stream.Position >= stream.Length)
				return null;

			int dataType = reader.ReadInt32();
			switch (dataType)
			{
			case (int)SecurityProfilerDataType.Send:
				return SendEvent.Read(reader);
			case (int)SecurityProfilerDataType.Receive:
				return ReceiveEvent.Read(reader);
			default:
				throw new InvalidDataException("Unknown GC record type " + dataType + ".");
			}
		}

		/// <summary>
		/// BinaryWriter refuses null strings: a null string is written as empty text.
		/// </summary>
		internal static void WriteString(BinaryWriter writer, string value)
		{
			writer.Write(value == null ? string.Empty : value);
		}

		internal static bool Contains(string text, string substring)
		{
			return text != null && text.IndexOf(substring) > -1;
		}
	}
}
