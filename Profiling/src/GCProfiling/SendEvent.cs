/*
 * Records one message send: channel, sender, time, message type, correlation ids, destinations,
 * raw user data and headers. ContainsSubstring decides whether a text search matches the event.
 * Write and Read convert it to and from a binary record and must keep exactly the same field
 * order. Read leaves destinations and user data null when -1 was written, but always returns a
 * headers dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// A message was sent on a channel to its destinations, with its headers and user data.
	/// </summary>
	[Serializable]
	public class SendEvent : GCProfilerData
	{
		private string channel;
		private string sender;
		private string senderProcessName;
		private DateTime sendTime;
		private string designation;
		private Guid correlationRequestGuid;
		private Guid correlationResponseGuid;
		private string[] destination;
		private byte[] userData;
		private IDictionary<string, string> headers;

		public SendEvent() : base(GCProfilerDataType.Send)
		{
		}

		public string Channel
		{
			get { return this.channel; }
			set { this.channel = value; }
		}

		public string Sender
		{
			get { return this.sender; }
			set { this.sender = value; }
		}

		public string SenderProcessName
		{
			get { return this.senderProcessName; }
			set { this.senderProcessName = value; }
		}

		public DateTime SendTime
		{
			get { return this.sendTime; }
			set { this.sendTime = value; }
		}

		/// <summary>
		/// The message type.
		/// </summary>
		public string Designation
		{
			get { return this.designation; }
			set { this.designation = value; }
		}

		public Guid CorrelationRequestGuid
		{
			get { return this.correlationRequestGuid; }
			set { this.correlationRequestGuid = value; }
		}

		public Guid CorrelationResponseGuid
		{
			get { return this.correlationResponseGuid; }
			set { this.correlationResponseGuid = value; }
		}

		public string[] Destination
		{
			get { return this.destination; }
			set { this.destination = value; }
		}

		public byte[] UserData
		{
			get { return this.userData; }
			set { this.userData = value; }
		}

		public IDictionary<string, string> Headers
		{
			get { return this.headers; }
			set { this.headers = value; }
		}

		public override bool ContainsSubstring(string substring)
		{
			// Text fields are checked first, then each destination, then header keys and values;
			// user data is never searched.
			if (Contains(this.channel, substring) || Contains(this.sender, substring) ||
				Contains(this.senderProcessName, substring) || Contains(this.designation, substring))
				return true;

			if (this.destination != null)
				foreach (string view in this.destination)
					if (Contains(view, substring))
						return true;

			if (this.headers != null)
				foreach (KeyValuePair<string, string> header in this.headers)
					if (Contains(header.Key, substring) || Contains(header.Value, substring))
						return true;

			return false;
		}

		/// <summary>
		/// The body of a Send record. Destination, user data and headers are each a count (-1 for
		/// none) followed by the items; Read takes them back in the same order.
		/// </summary>
		public static void Write(SendEvent data, BinaryWriter writer)
		{
			writer.Write(data.MessageID.ToString());
			WriteString(writer, data.channel);
			WriteString(writer, data.sender);
			WriteString(writer, data.senderProcessName);
			writer.Write(data.sendTime.Ticks);
			WriteString(writer, data.designation);
			// Correlation ids are written as Guid strings even when empty, so Read can always
			// parse them.
			writer.Write(data.correlationRequestGuid.ToString());
			writer.Write(data.correlationResponseGuid.ToString());

			if (data.destination == null)
			{
				writer.Write(-1);
			}
			else
			{
				writer.Write(data.destination.Length);
				foreach (string view in data.destination)
					WriteString(writer, view);
			}

			if (data.userData == null)
			{
				writer.Write(-1);
			}
			else
			{
				// BinaryWriter.Write(byte[]) writes the bytes alone, so the length goes first for
				// Read to know how many to take.
				writer.Write(data.userData.Length);
				writer.Write(data.userData);
			}

			if (data.headers == null)
			{
				writer.Write(-1);
			}
			else
			{
				// The count goes first; each header then follows as a key string and a value
				// string.
				writer.Write(data.headers.Count);
				foreach (KeyValuePair<string, string> header in data.headers)
				{
					WriteString(writer, header.Key);
					WriteString(writer, header.Value);
				}
			}
		}

		internal static SendEvent Read(BinaryReader reader)
		{
			SendEvent data = new SendEvent();
			data.MessageID = new Guid(reader.ReadString());
			data.channel = reader.ReadString();
			data.sender = reader.ReadString();
			data.senderProcessName = reader.ReadString();
			data.sendTime = new DateTime(reader.ReadInt64());
			data.designation = reader.ReadString();
			data.correlationRequestGuid = new Guid(reader.ReadString());
			data.correlationResponseGuid = new Guid(reader.ReadString());

			int count = reader.ReadInt32();
			// -1 leaves destination null and 0 gives an empty array, so both null and empty
			// survive the round trip.
			if (count >= 0)
			{
				data.destination = new string[count];
				for (int i = 0; i < count; i++)
					data.destination[i] = reader.ReadString();
			}

			count = reader.ReadInt32();
			if (count >= 0)
			{
				// ReadBytes returns fewer bytes instead of throwing when the stream ends early;
				// the length check turns that short read into EndOfStreamException.
				data.userData = reader.ReadBytes(count);
				if (data.userData.Length != count)
					throw new EndOfStreamException();
			}

			// The stores take a message's headers whole: none read is an empty set.
			count = reader.ReadInt32();
			data.headers = new Dictionary<string, string>();
			if (count >= 0)
			{
				for (int i = 0; i < count; i++)
				{
					string key = reader.ReadString();
					// Assigned through the indexer, so a repeated key keeps the last value read
					// instead of throwing as Add would.
					data.headers[key] = reader.ReadString();
				}
			}

			return data;
		}
	}
}
