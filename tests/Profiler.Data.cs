/*
 * Checks the profiler's data layer over Firebird-backed stores. Each buffer file holds a header
 * string followed by each event's own non-public Write output, and is imported into the code or
 * SQL store either by the fast inserter or by Insert. The tests then read the rows back by id,
 * index, parent and children, and through filtering transforms. Tests that open a store share one
 * FirebirdFolder for the whole "Firebird stores" collection, which switches the process working
 * directory to a fresh temporary folder and restores it afterwards. ProfilerFilterTests builds
 * events in memory and calls the SQL, category and passthrough filters directly, with no store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.CodeProfiling.Filters;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.SQLProfiling.Filters;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// The Firebird stores open ProfilerCode.fdb, ProfilerSql.fdb and ProfilerGC.fdb in the working
	/// folder: tests that open a store join the "Firebird stores" collection, which runs alone, in a
	/// temporary working folder.
	/// </summary>
	public class FirebirdFolder : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so this captures the directory from
		/// before the switch, and Dispose can put it back.
		/// </summary>
		private readonly string previous = Environment.CurrentDirectory;
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, so each fixture instance gets its
		/// own folder name.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "brareza-fb-" + Guid.NewGuid().ToString("N"));

		public FirebirdFolder()
		{
			Directory.CreateDirectory(Folder);
			// The current directory is process-wide, which is why the collection that uses this
			// fixture has parallelization disabled.
			Environment.CurrentDirectory = Folder;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = previous;
			// Any exception from the recursive delete is ignored, so teardown still finishes once
			// the directory has been restored.
			try { Directory.Delete(Folder, true); } catch { }
		}
	}

	/// <summary>
	/// With ICollectionFixture, xUnit creates one FirebirdFolder before the first test of the
	/// collection and disposes it after the last one.
	/// </summary>
	[CollectionDefinition("Firebird stores", DisableParallelization = true)]
	public class FirebirdStoresCollection : ICollectionFixture<FirebirdFolder>
	{
	}

	/// <summary>
	/// Buffers written the way the export writes them: a header, then each event's own Write.
	/// </summary>
	internal static class ProfilerBuffers
	{
		/// <summary>
		/// A fixed base time lets exact start times be asserted: Call adds the depth in
		/// milliseconds, so depth 1 gives T0 plus 1 ms.
		/// </summary>
		public static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);

		public static void Write(BinaryWriter writer, object record)
		{
			// The lookup needs an instance, non-public method whose single parameter is exactly
			// BinaryWriter.
			MethodInfo write = record.GetType().GetMethod("Write", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(BinaryWriter) }, null);
			write.Invoke(record, new object[] { writer });
		}

		public static string File(string name, string header, Action<BinaryWriter> body)
		{
			string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".buf");
			// The using block disposes the writer and its FileStream before the path is returned,
			// so the file is complete and closed before an inserter opens it.
			using (BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Create)))
			{
				// BinaryWriter writes the string with a length prefix, which is why the readers
				// skip it with a single ReadString.
				writer.Write(header);
				body(writer);
			}
			return path;
		}

		public static CombinedCodeProfilingEvent Call(Guid id, string method, string category, Guid parent, int depth, double duration, string parameters)
		{
			CombinedCodeProfilingEvent e = new CombinedCodeProfilingEvent(id, method, category, "Sub", "at " + method, parameters, "Domain", 7, "app", "user", T0.AddMilliseconds(depth), depth, parent);
			// An empty key carries the call's own time: after this, Duration reads back as the
			// given value, while named keys such as "query" become SubOperationData entries.
			e.AddDuration(string.Empty, duration, 0);
			return e;
		}

		public static CombinedSqlProfilingEvent Sql(Guid id, string text, double duration, string error, params Guid[] codeBlocks)
		{
			// The text fills both string slots, every statement starts at T0, and the code-block
			// ids keep the order given.
			return new CombinedSqlProfilingEvent(id, text, text, 30, "at Db.Run", T0, "app", 7, codeBlocks, duration, error, null, "main");
		}

		/// <summary>
		/// Runs the check with the given culture as the current one.
		/// </summary>
		public static void InCulture(string name, Action check)
		{
			// The original culture is restored in finally, so a failing assertion inside check
			// does not leave the changed culture on this thread.
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo(name);
			try
			{
				check();
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		/// <summary>
		/// Waits (bounded) until the transform shows exactly the expected rows.
		/// </summary>
		public static bool Shows(IProfilerDataStore transform, Func<ProfilerData, Guid> id, params Guid[] expected)
		{
			// The wait is bounded by 200 passes with a 50 ms sleep between them, roughly ten
			// seconds, after which it returns false.
			for (int attempt = 0; attempt < 200; attempt++)
			{
				List<Guid> shown = new List<Guid>();
				for (int i = 0; i < transform.Count; i++)
				{
					ProfilerData data = transform.Retrieve(i);
					// Null rows are skipped rather than added.
					if (data != null)
						shown.Add(id(data));
				}
				// Order is ignored. For example, expecting {A, D} succeeds on {D, A}, but {A, B,
				// C, D} fails the count check and the loop tries again.
				if (shown.Count == expected.Length && new List<Guid>(expected).TrueForAll(shown.Contains))
					return true;
				Thread.Sleep(50);
			}
			return false;
		}
	}

	[Collection("Firebird stores")]
	public class ProfilerCodeDataTests
	{
		/// <summary>
		/// A is a root with children B and C at depth 1; D is a second, childless root.
		/// </summary>
		static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid(), D = Guid.NewGuid();
		static readonly string NL = Environment.NewLine;

		private static string CodeBuffer()
		{
			return ProfilerBuffers.File("code", "Code:4:5", delegate(BinaryWriter w)
			{
				ProfilerBuffers.Write(w, ProfilerBuffers.Call(A, "Root.Run", "Web", Guid.Empty, 0, 40, ""));
				// The parameters hold the literal text "[\r][\n]" between real newlines; the round
				// trip must return it unchanged.
				CombinedCodeProfilingEvent b = ProfilerBuffers.Call(B, "Root.Load", "Db", A, 1, 25.5, "id: 42" + NL + "text: a[\\r][\\n]b" + NL);
				// B gets a second duration entry: 12.25 ms over 3 operations under "query".
				b.AddDuration("query", 12.25, 3);
				ProfilerBuffers.Write(w, b);
				ProfilerBuffers.Write(w, ProfilerBuffers.Call(C, "Root.Save", "Db", A, 1, 5, ""));
				ProfilerBuffers.Write(w, ProfilerBuffers.Call(D, "Other.Run", "Web", Guid.Empty, 0, 3, ""));
			});
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ImportedCallsComeBackWithTreeDurationsAndParameters(bool fastInserter)
		{
			string path = CodeBuffer();
			using (FbDataStoreCode store = new FbDataStoreCode())
			{
				if (fastInserter)
				{
					new Brareza.Profiling.CodeProfiling.FbFastInserter(path, store).Run(null);
				}
				else
				{
					// Emptying the store first makes the count below reflect only this import,
					// since the stores live in the shared folder for the whole collection.
					store.Clear();
					ArrayList events = new ArrayList();
					using (BinaryReader reader = new BinaryReader(System.IO.File.OpenRead(path)))
					{
						// Skips the header string that File wrote.
						reader.ReadString();
						CodeProfilerData data;
						// Read returns null at the end of the stream. Each call's Write yields two
						// records here, so the four calls read back as 8 entries.
						while ((data = CodeProfilerData.Read(reader, 5)) != null)
							events.Add(data);
					}
					Assert.Equal(8, events.Count);
					store.Insert(events);
					// Calls that come again are skipped, and the batch is kept.
					store.Insert(events);
				}

				// Both import paths must pair the eight records into the same four calls.
				Assert.Equal(4, store.Count);
				CombinedCodeProfilingEvent b = (CombinedCodeProfilingEvent)store.Retrieve(B);
				Assert.Equal("Root.Load", b.MethodName);
				Assert.Equal(25.5, b.Duration);
				SubOperationData query = (SubOperationData)b.Durations["query"];
				Assert.Equal(3, query.OperationCount);
				Assert.Equal(12.25, query.OperationDuration);
				Assert.Equal("id: 42" + NL + "text: a[\\r][\\n]b" + NL, b.Parameters);
				// B was written at depth 1, so its start is T0 plus 1 ms.
				Assert.Equal(ProfilerBuffers.T0.AddMilliseconds(1), b.StartTime);

				Assert.Equal(A, ((CombinedCodeProfilingEvent)store.RetrieveParent(B)).EventID);
				Assert.Equal(2, store.CountChildren(A));
				CodeProfilerData[] children = store.RetrieveChildren(A);
				// Children come back in the order they were written: B, then C.
				Assert.Equal(new Guid[] { B, C }, Array.ConvertAll(children, delegate(CodeProfilerData c) { return ((CombinedCodeProfilingEvent)c).EventID; }));
				// A call with no children gives null, not an empty array.
				Assert.Null(store.RetrieveChildren(D));
				// The id-to-index lookup round-trips through the positional Retrieve.
				int index = store.EventIDToIndex(C);
				Assert.Equal(C, ((CombinedCodeProfilingEvent)store.Retrieve(index, false)).EventID);
			}
			System.IO.File.Delete(path);
		}

		[Fact]
		public void TopLevelTransformShowsRootCallsOnlyWhenApplied()
		{
			string path = CodeBuffer();
			FbDataStoreCode store = new FbDataStoreCode();
			new Brareza.Profiling.CodeProfiling.FbFastInserter(path, store).Run(null);
			using (TopLevelDataStoreTransform transform = new TopLevelDataStoreTransform(store))
			{
				Func<ProfilerData, Guid> id = delegate(ProfilerData d) { return ((CombinedCodeProfilingEvent)d).EventID; };
				// With the transform applied, only the calls with an empty parent show: A and D.
				Assert.True(ProfilerBuffers.Shows(transform, id, A, D));
				// Turning the transform off lists every stored call.
				transform.ApplyTransform = false;
				Assert.True(ProfilerBuffers.Shows(transform, id, A, B, C, D));
			}
			System.IO.File.Delete(path);
		}

		[Fact]
		public void ImportStopsAtUnknownTagDropsUnpairedStartsAndRefusesBadHeader()
		{
			Guid unpaired = Guid.NewGuid();
			// A header of just "Code", with no trailing fields, is still accepted.
			string path = ProfilerBuffers.File("code", "Code", delegate(BinaryWriter w)
			{
				ProfilerBuffers.Write(w, ProfilerBuffers.Call(A, "Root.Run", "Web", Guid.Empty, 0, 40, ""));
				// A start record with no stop.
				w.Write(1); w.Write(unpaired.ToString()); w.Write("M"); w.Write("C"); w.Write("S"); w.Write("st"); w.Write(0);
				// This record is written by hand, field by field: strings, ints, the start time as
				// a Ticks long, and the parent id in its string form.
				w.Write("Domain"); w.Write(1); w.Write("app"); w.Write("user"); w.Write(ProfilerBuffers.T0.Ticks); w.Write(0); w.Write(Guid.Empty.ToString());
				ProfilerBuffers.Write(w, ProfilerBuffers.Call(B, "Root.Load", "Db", A, 1, 2, ""));
				// An unknown tag ends the import. D, written after it, is never read, which leaves
				// 2 rows (A and B) and makes the index lookup for D return -1.
				w.Write(99);
				ProfilerBuffers.Write(w, ProfilerBuffers.Call(D, "Other.Run", "Web", Guid.Empty, 0, 3, ""));
			});
			// A header naming SQL is refused by the code inserter with "Corrupt buffer file.".
			string bad = ProfilerBuffers.File("code", "SQL:1:5", delegate(BinaryWriter w) { });
			using (FbDataStoreCode store = new FbDataStoreCode())
			{
				new Brareza.Profiling.CodeProfiling.FbFastInserter(path, store).Run(null);
				Assert.Equal(2, store.Count);
				Assert.Equal(-1, store.EventIDToIndex(unpaired));
				Assert.Equal(-1, store.EventIDToIndex(D));

				// Assert.Throws needs the exact type Exception, not a subclass of it.
				Exception e = Assert.Throws<Exception>(delegate { new Brareza.Profiling.CodeProfiling.FbFastInserter(bad, store).Run(null); });
				Assert.Equal("Corrupt buffer file.", e.Message);
			}
			System.IO.File.Delete(path);
			System.IO.File.Delete(bad);
		}
	}

	[Collection("Firebird stores")]
	public class ProfilerSqlDataTests
	{
		static readonly Guid CodeA = Guid.NewGuid(), CodeB = Guid.NewGuid();
		static readonly Guid Select = Guid.NewGuid(), Failing = Guid.NewGuid(), Begin = Guid.NewGuid(), Update = Guid.NewGuid(), Commit = Guid.NewGuid();

		private static string SqlBuffer()
		{
			// Select and Failing run before BEGIN TRAN; Begin, Update and Commit are expected to
			// share one transaction id.
			return ProfilerBuffers.File("sql", "SQL:5:5", delegate(BinaryWriter w)
			{
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Select, "SELECT 1", 2, ""));
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Failing, "SELECT * FROM missing", 1, "Invalid object name 'missing'."));
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Begin, "BEGIN TRAN", 0.5, ""));
				// Update is the only statement linked to code blocks, listed as CodeB then CodeA.
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Update, "UPDATE t SET a = 1", 30, "", CodeB, CodeA));
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Commit, "COMMIT TRAN", 0.5, ""));
			});
		}

		private static Guid Id(ProfilerData data)
		{
			return ((CombinedSqlProfilingEvent)data).OperationID;
		}

		[Fact]
		public void ImportedStatementsComeBackWithErrorsTransactionsAndCodeBlocks()
		{
			string path = SqlBuffer();
			using (FbDataStoreSql store = new FbDataStoreSql())
			{
				new Brareza.Profiling.SQLProfiling.FbFastInserter(path, store).Run(null);

				Assert.Equal(5, store.Count);
				// Rows come back in insertion order, so Update sits at index 3.
				SqlProfilerData[] rows = store.RetrieveRange(0, 5, false);
				Assert.Equal(new Guid[] { Select, Failing, Begin, Update, Commit }, Array.ConvertAll(rows, Id));
				CombinedSqlProfilingEvent failing = (CombinedSqlProfilingEvent)rows[1];
				Assert.Equal("Invalid object name 'missing'.", failing.ErrorCondition);
				Assert.Equal(30, ((CombinedSqlProfilingEvent)rows[3]).Duration);
				// Statements outside the transaction get an empty id; from BEGIN TRAN through
				// COMMIT TRAN, all three get the same non-empty id.
				Assert.Equal("", ((CombinedSqlProfilingEvent)rows[0]).TransactionID);
				string transaction = ((CombinedSqlProfilingEvent)rows[2]).TransactionID;
				Assert.NotEqual("", transaction);
				Assert.Equal(transaction, ((CombinedSqlProfilingEvent)rows[3]).TransactionID);
				Assert.Equal(transaction, ((CombinedSqlProfilingEvent)rows[4]).TransactionID);

				Assert.Equal(1, store.CountChildren(CodeA));
				// Passing 0 as the extra argument gives 0 for CodeA, although Update lists CodeA.
				Assert.Equal(0, store.CountChildren(CodeA, 0));
				CombinedSqlProfilingEvent child = (CombinedSqlProfilingEvent)store.RetrieveChildren(CodeB)[0];
				Assert.Equal(Update, child.OperationID);
				Assert.Equal(new Guid[] { CodeB, CodeA }, child.CodeBlocks);
				Assert.Equal(3, store.OperationIDToIndex(Update));
			}
			System.IO.File.Delete(path);
		}

		[Fact]
		public void TransformSettingsChangeTheRowsShown()
		{
			string path = SqlBuffer();
			FbDataStoreSql store = new FbDataStoreSql();
			new Brareza.Profiling.SQLProfiling.FbFastInserter(path, store).Run(null);
			using (Brareza.Profiling.SQLProfiling.BasicDataStoreTransform transform = new Brareza.Profiling.SQLProfiling.BasicDataStoreTransform(store))
			{
				Assert.True(ProfilerBuffers.Shows(transform, Id, Select, Failing, Begin, Update, Commit));
				// The threshold is inclusive: Select at 2 ms and Update at 30 ms stay, while 1 ms
				// and 0.5 ms drop. Setting -1 turns the filter off again.
				transform.DurationFilter = 2;
				Assert.True(ProfilerBuffers.Shows(transform, Id, Select, Update));
				transform.DurationFilter = -1;
				// Only Failing has a non-empty error text.
				transform.CaptureOnlyErrors = true;
				Assert.True(ProfilerBuffers.Shows(transform, Id, Failing));
				transform.CaptureOnlyErrors = false;
				// Only Update carries code blocks.
				transform.NestedSqlFilter = true;
				Assert.True(ProfilerBuffers.Shows(transform, Id, Update));
				transform.NestedSqlFilter = false;
				// "TRAN" occurs in BEGIN TRAN and COMMIT TRAN only.
				transform.SubstringFilter = "TRAN";
				Assert.True(ProfilerBuffers.Shows(transform, Id, Begin, Commit));
			}
			System.IO.File.Delete(path);
		}

		[Fact]
		public void FastInserterFiltersAndStopsAtUnknownTag()
		{
			string path = ProfilerBuffers.File("sql", "SQL", delegate(BinaryWriter w)
			{
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Select, "SELECT 1", 2, ""));
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Failing, "SELECT * FROM missing", 1, "Invalid object name 'missing'."));
				// This error text does not count as an error for the inserter: with
				// CaptureOnlyErrors, Begin is not kept.
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Begin, "BEGIN TRAN", 0.5, "Return Value: 0"));
				// Tag 7 is unknown, so Commit and its "timeout" error after it are never read.
				w.Write(7);
				ProfilerBuffers.Write(w, ProfilerBuffers.Sql(Commit, "SELECT 2", 0.5, "timeout"));
			});
			using (FbDataStoreSql store = new FbDataStoreSql())
			{
				Brareza.Profiling.SQLProfiling.FbFastInserter inserter = new Brareza.Profiling.SQLProfiling.FbFastInserter(path, store);
				// The inserter filters while it imports, before any row reaches the store.
				inserter.CaptureOnlyErrors = true;
				inserter.Run(null);
				Assert.Equal(new Guid[] { Failing }, Array.ConvertAll(store.RetrieveRange(0, 5, false), Id));
			}
			System.IO.File.Delete(path);
		}
	}

	public class ProfilerFilterTests
	{
		[Fact]
		public void SqlFilterAllowsWhatTheExpressionSelects()
		{
			CombinedSqlProfilingEvent slow = ProfilerBuffers.Sql(Guid.NewGuid(), "SELECT x FROM t", 9, "");
			CombinedSqlProfilingEvent fast = ProfilerBuffers.Sql(Guid.NewGuid(), "SELECT x FROM t", 1, "");
			CombinedSqlProfilingEvent other = ProfilerBuffers.Sql(Guid.NewGuid(), "DELETE FROM t", 9, "");

			// "&" needs both sides. Slow (9 ms, text contains x) gives Allow; fast fails the
			// duration test and other lacks x. A filter that does not select an event gives
			// Passthrough, never Deny.
			SqlFilter filter = new SqlFilter("$Duration > 5 & $Query >< 'x'");
			Assert.Equal(FilterMatch.Allow, filter.IsMatch(slow));
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(fast));
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(other));
			// "DELETE FROM t" does not match the regex "^select", so the negated side is true and
			// the result is Allow, whatever the ThreadID (7 from Sql) is compared against.
			Assert.Equal(FilterMatch.Allow, new SqlFilter("!($Query ~= \"^select\") | $ThreadID == 8").IsMatch(other));
			// A leading "#disabled" stops the expression from selecting anything.
			Assert.Equal(FilterMatch.Passthrough, new SqlFilter("#disabled $Duration > 5").IsMatch(slow));
			// A non-SQL event passes through untouched.
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(new StartProfilingEvent()));

			// An unclosed parenthesis, a stray closing one and a missing operand are each rejected
			// while the filter is built.
			Assert.Equal("Unexpected end of input.", Assert.Throws<Exception>(delegate { new SqlFilter("($Duration > 5"); }).Message);
			Assert.Equal("Unexpected token: )", Assert.Throws<Exception>(delegate { new SqlFilter("$Duration > 5 )"); }).Message);
			Assert.Equal("Unexpected end of input.", Assert.Throws<Exception>(delegate { new SqlFilter("$Query =="); }).Message);

			// "==" with a quoted string matches the whole text only.
			Assert.Equal(FilterMatch.Passthrough, new SqlFilter("$Query == 'SELECT'").IsMatch(slow));
			Assert.Equal(FilterMatch.Allow, new SqlFilter("$Query != 'SELECT'").IsMatch(slow));
			Assert.Equal(FilterMatch.Allow, new SqlFilter("$Query == 'SELECT x FROM t'").IsMatch(slow));

			// A filter prints as it parses, quotes and values alike, in any culture.
			Assert.Equal("#disabled ", new SqlFilter("").ToString());
			// In de-DE the decimal separator is a comma, yet the filter both parses and prints
			// 12.345 and 5.5 with a point; 9 > 5.5 gives Allow.
			ProfilerBuffers.InCulture("de-DE", delegate
			{
				// Quotes inside a string are doubled, 'O''Brien' and "a""b", and come back the
				// same way.
				string text = "$Query == 'O''Brien' | $StackTrace >< \"a\"\"b\" & $Duration > 12.345";
				Assert.Equal(text, new SqlFilter(text).ToString());
				Assert.Equal(FilterMatch.Allow, new SqlFilter("$Duration > 5.5").IsMatch(slow));
			});
			ProfilerBuffers.InCulture("th-TH", delegate
			{
				// th-TH uses the Buddhist calendar by default, yet the filter both matches T0 and
				// prints it with the Gregorian year 2024.
				SqlFilter start = new SqlFilter("$StartTime == '2024-03-01 10:00:00.000'");
				Assert.Equal(FilterMatch.Allow, start.IsMatch(slow));
				Assert.Equal("$StartTime == '2024-03-01 10:00:00.000'", start.ToString());
			});
		}

		private static StartProfilingEvent Start(string category, Guid parent)
		{
			// The subcategory is always "Sub", so the category paths read "Db\Sub" or "Web\Sub".
			StartProfilingEvent start = new StartProfilingEvent();
			start.ProfilerId = Guid.NewGuid();
			start.ParentProfilerId = parent;
			start.Category = category;
			start.Subcategory = "Sub";
			return start;
		}

		[Fact]
		public void CategoryFilterDeniesBlockedCallsAndTheirStops()
		{
			// "Web" is on the first list and "Db\Sub" on the second. With 10 in the fifth
			// position, a Web call of 5 ms is denied and one of 15 ms passes.
			CategoryCodeFilter filter = new CategoryCodeFilter(new string[] { "Web" }, new string[] { "Db\\Sub" }, true, false, 10, false);
			StartProfilingEvent db = Start("Db", Guid.NewGuid());
			Assert.Equal(FilterMatch.Deny, filter.IsMatch(db));
			StopProfilingEvent stop = new StopProfilingEvent();
			stop.ProfilerId = db.ProfilerId;
			// The stop of a denied start is denied too, but only once: a second look at the same
			// stop passes through.
			Assert.Equal(FilterMatch.Deny, filter.IsMatch(stop));
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(stop));
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(Start("Web", Guid.NewGuid())));
			// filterImplicit: a category on neither list is denied.
			Assert.Equal(FilterMatch.Deny, filter.IsMatch(Start("Io", Guid.NewGuid())));
			Assert.Equal(FilterMatch.Deny, filter.IsMatch(ProfilerBuffers.Call(Guid.NewGuid(), "M", "Web", Guid.NewGuid(), 1, 5, "")));
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(ProfilerBuffers.Call(Guid.NewGuid(), "M", "Web", Guid.NewGuid(), 1, 15, "")));

			// filterTopLevel: the lists apply to top-level calls only.
			CategoryCodeFilter first = filter;
			// A bare "Db" on the blocked list covers "Db\Sub", so the top-level Db start is
			// denied.
			filter = new CategoryCodeFilter(new string[0], new string[] { "Db" }, false, true, -1, false);
			Assert.Equal(FilterMatch.Deny, filter.IsMatch(Start("Db", Guid.Empty)));
			// Each filter keeps its own lists.
			Assert.Equal(FilterMatch.Passthrough, first.IsMatch(Start("Web", Guid.NewGuid())));
			// With the lists applying to top-level calls only, a Db call with a parent passes.
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(Start("Db", Guid.NewGuid())));
			// captureTopLevel: top-level calls are always kept.
			filter = new CategoryCodeFilter(new string[0], new string[] { "Db" }, false, false, -1, true);
			// The top-level Db start passes although Db is blocked, while a nested Db start is
			// still denied.
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(Start("Db", Guid.Empty)));
			Assert.Equal(FilterMatch.Deny, filter.IsMatch(Start("Db", Guid.NewGuid())));
		}

		[Fact]
		public void PassthroughFilterRecordsCategories()
		{
			PassthroughCodeFilter filter = new PassthroughCodeFilter();
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(Start("Db", Guid.Empty)));
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(ProfilerBuffers.Call(Guid.NewGuid(), "M", "Web", Guid.Empty, 0, 1, "")));
			// The SQL event adds no category; only the two code events are recorded.
			Assert.Equal(FilterMatch.Passthrough, filter.IsMatch(ProfilerBuffers.Sql(Guid.NewGuid(), "x", 1, "")));
			string[] categories = filter.DumpCategories();
			// Sorting makes the comparison independent of the order DumpCategories returns.
			Array.Sort(categories);
			Assert.Equal(new string[] { "Db\\Sub", "Web\\Sub" }, categories);
		}
	}
}
