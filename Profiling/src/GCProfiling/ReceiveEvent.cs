/*
 * Records a message receipt, with the receiver, its process and the time. Write and Read convert
 * it to and from a binary record and share the same field order.
 */
using System;
using System.IO;

namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// A receiver took a message.
	/// </summary>
	[Serializable]
	public class ReceiveEvent : GCProfilerData
	{
		private string receiver;
		private string receiverProcessName;
		private DateTime receiveTime;

		public ReceiveEvent() : base(GCProfilerDataType.Receive)
		{
		}

		public string Receiver
		{
			get { return this.receiver; }
			set { this.receiver = value; }
		}

		public string ReceiverProcessName
		{
			get { return this.receiverProcessName; }
			set { this.receiverProcessName = value; }
		}

		public DateTime ReceiveTime
		{
			get { return this.receiveTime; }
			set { this.receiveTime = value; }
		}

		public override bool ContainsSubstring(string substring)
		{
			// Matches on the receiver or its process name only; the time is not searched.
			return Contains(this.receiver, substring) || Contains(this.receiverProcessName, substring);
		}

		/// <summary>
		/// The body of a Receive record; Read takes it back in the same order.
		/// </summary>
		public static void Write(ReceiveEvent data, BinaryWriter writer)
		{
			// The message id goes out as its Guid string, which Read parses back. The time goes
			// out as raw ticks, so its DateTimeKind is not kept and reads back as Unspecified.
			writer.Write(data.MessageID.ToString());
			WriteString(writer, data.receiver);
			WriteString(writer, data.receiverProcessName);
			writer.Write(data.receiveTime.Ticks);
		}

		internal static ReceiveEvent Read(BinaryReader reader)
		{
			ReceiveEvent data = new ReceiveEvent();
			data.MessageID = new Guid(reader.ReadString());
			// Read uses ReadString here, so what WriteString writes must be in that form.
			data.receiver = reader.ReadString();
			data.receiverProcessName = reader.ReadString();
			data.receiveTime = new DateTime(reader.ReadInt64());
			return data;
		}
	}
}
