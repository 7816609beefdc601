/*
 * Round-trips message events through a buffer file and the Firebird message store. Message builds
 * a combined record of one send and its receipts, and ImportedStore writes three of them after a
 * header. ReadBuffer reads them back as separate send and receive records, and Insert merges those
 * into one row per message ID. The tests then check what retrieval returns, how a transform's
 * filters narrow the rows, and how a bare send record and an unrecognised leading int are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Brareza.Profiling;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Profiling.GCProfiling;
using Xunit;

namespace Brareza.Tests
{
	[Collection("Firebird stores")]
	public class ProfilerGCDataTests
	{
		/// <summary>
		/// Three message IDs shared by the tests; ImportedStore inserts them in this order, so
		/// their rows sit at indexes 0, 1 and 2.
		/// </summary>
		static readonly Guid Order = Guid.NewGuid(), Ping = Guid.NewGuid(), Quiet = Guid.NewGuid();

		/// <summary>
		/// Receiver i gets a receipt stamped T0 plus 10 + i milliseconds, so a second receiver is
		/// stamped T0 + 11 ms; with no receivers the receipt list stays empty rather than null.
		/// </summary>
		private static CombinedGCProfilingEvent Message(Guid id, string sender, string designation, string[] destination, IDictionary<string, string> headers, byte[] userData, params string[] receivers)
		{
			SendEvent send = new SendEvent();
			send.MessageID = id;
			send.Channel = "bus";
			send.Sender = sender;
			send.SenderProcessName = sender + ".exe";
			send.SendTime = ProfilerBuffers.T0.AddTicks(12345);
			send.Designation = designation;
			send.CorrelationRequestGuid = Guid.NewGuid();
			send.Destination = destination;
			send.Headers = headers;
			send.UserData = userData;

			CombinedGCProfilingEvent combined = new CombinedGCProfilingEvent();
			combined.MessageID = id;
			combined.SendEvent = send;
			combined.ReceiveEvents = new List<ReceiveEvent>();
			for (int i = 0; i < receivers.Length; i++)
			{
				ReceiveEvent receive = new ReceiveEvent();
				receive.MessageID = id;
				receive.Receiver = receivers[i];
				receive.ReceiverProcessName = receivers[i] + ".exe";
				receive.ReceiveTime = ProfilerBuffers.T0.AddMilliseconds(10 + i);
				combined.ReceiveEvents.Add(receive);
			}
			return combined;
		}

		private static ArrayList ReadBuffer(string path)
		{
			ArrayList events = new ArrayList();
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				// The header is read first so that Read starts at the first record; a buffer with
				// any other header fails here.
				Assert.Equal("GC:3:0", reader.ReadString());
				GCProfilerData data;
				while ((data = GCProfilerData.Read(reader, 0)) != null)
					events.Add(data);
			}
			// The buffer is removed once read, so callers keep only the returned records.
			File.Delete(path);
			return events;
		}

		private static FbDataStoreGC ImportedStore()
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			headers["priority"] = "high";
			headers["route"] = "a;b\\c";
			// The route header and the second destination carry a semicolon and a backslash, so
			// the test can show that such characters survive storage unchanged.
			string path = ProfilerBuffers.File("gc", "GC:3:0", delegate(BinaryWriter w)
			{
				ProfilerBuffers.Write(w, Message(Order, "alice", "Order", new string[] { "stock", "billing;eu" }, headers, new byte[] { 1, 2, 3 }, "stock", "billing"));
				ProfilerBuffers.Write(w, Message(Ping, "bob", "Ping", new string[] { "all" }, headers, null));
				ProfilerBuffers.Write(w, Message(Quiet, "carol", "Order", null, new Dictionary<string, string>(), null, "audit"));
			});
			ArrayList events = ReadBuffer(path);
			// Each combined record comes back as its send plus one record per receipt: 1 + 2 for
			// Order, 1 for Ping and 1 + 1 for Quiet make 6.
			Assert.Equal(6, events.Count);

			FbDataStoreGC store = new FbDataStoreGC();
			// The store's file lives in the collection's shared working folder, so it is cleared
			// before the six records are merged into three rows.
			store.Clear();
			store.Insert(events);
			return store;
		}

		[Fact]
		public void ImportedMessagesComeBackWithReceiptsHeadersAndUserData()
		{
			using (FbDataStoreGC store = ImportedStore())
			{
				Assert.Equal(3, store.Count);
				GCProfilerData[] rows = store.RetrieveRange(0, 3, false);
				Assert.Equal(new Guid[] { Order, Ping, Quiet }, Array.ConvertAll(rows, delegate(GCProfilerData d) { return d.MessageID; }));

				CombinedGCProfilingEvent order = (CombinedGCProfilingEvent)rows[0];
				Assert.Equal("alice", order.SendEvent.Sender);
				Assert.Equal("Order", order.SendEvent.Designation);
				Assert.Equal(ProfilerBuffers.T0.AddTicks(12345), order.SendEvent.SendTime);
				Assert.Equal(new string[] { "stock", "billing;eu" }, order.SendEvent.Destination);
				Assert.Equal("a;b\\c", order.SendEvent.Headers["route"]);
				Assert.Equal(new byte[] { 1, 2, 3 }, order.SendEvent.UserData);
				Assert.Equal(2, order.ReceiveEvents.Count);
				Assert.Equal("billing", order.ReceiveEvents[1].Receiver);
				Assert.Equal(ProfilerBuffers.T0.AddMilliseconds(11), order.ReceiveEvents[1].ReceiveTime);

				CombinedGCProfilingEvent ping = (CombinedGCProfilingEvent)store.Retrieve(Ping);
				Assert.Empty(ping.ReceiveEvents);
				Assert.Null(ping.SendEvent.UserData);
				CombinedGCProfilingEvent quiet = (CombinedGCProfilingEvent)store.Retrieve(Quiet);
				Assert.Null(quiet.SendEvent.Destination);
				Assert.Equal("audit", quiet.ReceiveEvents[0].Receiver);
				// An ID that was never inserted gives null rather than throwing.
				Assert.Null(store.Retrieve(Guid.NewGuid()));

				// A later receipt of a stored message joins its row.
				ReceiveEvent late = new ReceiveEvent();
				late.MessageID = Ping;
				late.Receiver = "late";
				// A lone receipt for an existing ID adds no row: the count stays 3, and Ping, at
				// index 1, now lists it.
				store.Insert(new object[] { late });
				Assert.Equal(3, store.Count);
				Assert.Equal("late", ((CombinedGCProfilingEvent)store.Retrieve(1)).ReceiveEvents[0].Receiver);
			}
		}

		[Fact]
		public void TransformFiltersChangeTheRowsShown()
		{
			using (BasicDataStoreTransform transform = new BasicDataStoreTransform(ImportedStore()))
			{
				Func<ProfilerData, Guid> id = delegate(ProfilerData d) { return ((GCProfilerData)d).MessageID; };
				Assert.True(ProfilerBuffers.Shows(transform, id, Order, Ping, Quiet));

				// The substring matches only the second message's sender; setting it back to null
				// restores every row for the next step.
				transform.SubstringFilter = "bob";
				Assert.True(ProfilerBuffers.Shows(transform, id, Ping));
				transform.SubstringFilter = null;

				// GridFilters is not public, so the filter list is reached through reflection; a
				// filter added to it takes effect without any further call.
				GridFilterCollection filters = (GridFilterCollection)typeof(BasicDataStoreTransform).GetProperty("GridFilters", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(transform, null);
				GCMessageTypeGridFilter type = new GCMessageTypeGridFilter();
				type.MessageType = "Order";
				filters.Add(type);
				// The first and third messages both have the designation Order, so the type filter
				// keeps them and hides Ping.
				Assert.True(ProfilerBuffers.Shows(transform, id, Order, Quiet));
				// A disabled filter stays in the list but no longer hides rows.
				type.Enabled = false;
				Assert.True(ProfilerBuffers.Shows(transform, id, Order, Ping, Quiet));
			}
		}

		[Fact]
		public void UnusualRecordRoundTrips()
		{
			SendEvent send = new SendEvent();
			send.MessageID = Guid.NewGuid();
			send.Headers = new Dictionary<string, string>();
			// Only a send with empty headers is set on the combined record, not even a receipt
			// list.
			CombinedGCProfilingEvent combined = new CombinedGCProfilingEvent();
			combined.SendEvent = send;
			MemoryStream stream = new MemoryStream();
			CombinedGCProfilingEvent.Write(combined, new BinaryWriter(stream));
			stream.Position = 0;

			BinaryReader reader = new BinaryReader(stream);
			// Only the send record is written, so the first Read gives a SendEvent and the next
			// one returns null at the end of the stream.
			SendEvent read = (SendEvent)GCProfilerData.Read(reader, 0);
			Assert.Equal(send.MessageID, read.MessageID);
			Assert.Empty(read.Headers);
			Assert.Null(read.Destination);
			Assert.Null(read.UserData);
			// A sender that was never set comes back as an empty string, while the unset
			// destination and user data come back null.
			Assert.Equal("", read.Sender);
			Assert.Null(GCProfilerData.Read(reader, 0));

			// A stream holding only the int 9 is not taken as the end of data: Read throws
			// InvalidDataException instead of returning null.
			stream = new MemoryStream(BitConverter.GetBytes(9));
			Assert.Throws<InvalidDataException>(delegate { GCProfilerData.Read(new BinaryReader(stream), 0); });
		}
	}
}
