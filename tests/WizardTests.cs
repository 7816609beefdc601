/*
 * Steps the import, export and configuration wizards page by page, using ProfilerAppTest's Module,
 * Folder and Profiled helpers. Each wizard is shown without being modal; Find fills controls only
 * on the page shown, and Next presses the private Next button. Pump runs the message loop until a
 * condition holds, and a 50 ms timer closes every message box, adding its text to Messages.
 * Messages grows across all calls in a test, so Export and Import return its last entry as the
 * message of the wizard just finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using Brareza.Diagnostics.UI.Forms;
using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.UI.Forms;

namespace Brareza.Tests
{
	/// <summary>
	/// The import, export and configuration wizards, stepped through page by page as a user does,
	/// under Xvfb, over the Firebird stores of a temporary folder.
	/// </summary>
	public abstract class WizardTest : ProfilerAppTest
	{
		/// <summary>
		/// The texts of the message boxes the wizard showed; each is closed as it opens.
		/// </summary>
		protected readonly List<string> Messages = new List<string>();
		/// <summary>
		/// Value of the import progress bar, read after the import wizard has closed.
		/// </summary>
		protected int Progress;
		protected const string Exported = "Your data has been exported successfully.";
		protected const string Imported = "Your data has been imported successfully.";

		protected static T Find<T>(Form wizard, string name) where T : Control
		{
			// Searches all nested controls; exactly one match that is also visible both guards
			// against name clashes and confirms that Next reached the page holding it.
			Control[] found = wizard.Controls.Find(name, true);
			Assert.True(found.Length == 1, name);
			Assert.True(found[0].Visible, name + " is not on the page shown");
			return (T)found[0];
		}

		/// <summary>
		/// Reaches WizardBaseForm's private btnNext by reflection and clicks it through
		/// PerformClick.
		/// </summary>
		protected static void Next(WizardBaseForm wizard)
		{
			((Button)typeof(WizardBaseForm).GetField("btnNext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard)).PerformClick();
		}

		/// <summary>
		/// Pumps the window's messages until done, closing the message boxes that open.
		/// </summary>
		protected void Pump(Func<bool> done, int milliseconds)
		{
			// A Windows Forms timer ticks on the UI thread only while messages are pumped, which
			// here means during DoEvents.
			System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
			closer.Interval = 50;
			closer.Tick += delegate
			{
				// Copies OpenForms first, because closing a form changes the collection while it
				// is being enumerated.
				foreach (Form form in new ArrayList(Application.OpenForms))
				{
					// Message boxes are matched by type name, and their text is read from the
					// private msgbox_text field by reflection.
					if (form.GetType().Name == "MessageBoxForm")
					{
						Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
						form.Close();
					}
				}
			};
			closer.Start();
			Stopwatch watch = Stopwatch.StartNew();
			// Pumps every 10 ms until done holds or the time limit runs out.
			while (!done() && watch.ElapsedMilliseconds < milliseconds)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			// The timer is disposed before the final check, so no message box can be closed after
			// the wait has ended.
			closer.Dispose();
			// done is checked once more, so a timeout fails the test here rather than in a later
			// assertion.
			Assert.True(done(), "timed out");
		}

		/// <summary>
		/// Exports through the export wizard's pages; returns the closing message.
		/// </summary>
		protected string Export(string fileName, bool code, bool sql, bool gc, bool compressed)
		{
			ExportWizardForm wizard = new ExportWizardForm(CodeProfilerService.PublishedService.DataStore,
				SqlProfilerService.PublishedService.DataStore, GCProfilerService.PublishedService.DataStore);
			wizard.Show();
			// Confirms the welcome page is shown before the first Next.
			Assert.Contains("export", Find<TextBox>(wizard, "welcomeText").Text);
			Next(wizard);
			Find<CheckBox>(wizard, "codeCheck").Checked = code;
			Find<CheckBox>(wizard, "sqlCheck").Checked = sql;
			Find<CheckBox>(wizard, "gcCheck").Checked = gc;
			Find<TextBox>(wizard, "fileNameBox").Text = fileName;
			Find<CheckBox>(wizard, "compressedCheck").Checked = compressed;
			// This Next starts the export; the wizard disposes itself when finished, which ends
			// the Pump below.
			Next(wizard);
			Pump(() => wizard.IsDisposed, 60000);
			// Assumes the wizard showed at least one message; an empty list throws
			// ArgumentOutOfRangeException.
			return Messages[Messages.Count - 1];
		}

		/// <summary>
		/// Imports through the import wizard's pages, as the main window opens it; returns the
		/// closing message.
		/// </summary>
		protected string Import(string fileName, bool fastImport)
		{
			ImportWizardForm wizard = new ImportWizardForm(CodeProfilerService.PublishedService,
				SqlProfilerService.PublishedService, GCProfilerService.PublishedService);
			wizard.Show();
			Next(wizard);
			Find<TextBox>(wizard, "fileNameBox").Text = fileName;
			Find<CheckBox>(wizard, "fastImportCheck").Checked = fastImport;
			Next(wizard);
			Assert.Equal("Importing: " + Path.GetFileName(fileName), Find<Label>(wizard, "importingLabel").Text);
			// The bar is taken while its page is shown and read after the wizard is disposed,
			// giving the value it ended with.
			ProgressBar progress = Find<ProgressBar>(wizard, "downloadProgress");
			Pump(() => wizard.IsDisposed, 60000);
			Progress = progress.Value;
			return Messages[Messages.Count - 1];
		}

		protected static string[] Rows(IProfilerDataStore store)
		{
			// Reads rows by index from 0 to Count − 1.
			string[] rows = new string[store.Count];
			for (int i = 0; i < rows.Length; i++)
			{
				ProfilerData row = store.Retrieve(i);
				CombinedCodeProfilingEvent code = row as CombinedCodeProfilingEvent;
				CombinedSqlProfilingEvent sql = row as CombinedSqlProfilingEvent;
				// A code event becomes "Category/MethodName Duration" and an SQL event becomes
				// "CommandText Duration"; "code:3:Web:Page:Render" gives "Web/Render 3". A row of
				// any other type leaves sql null and throws here.
				rows[i] = code != null ? code.Category + "/" + code.MethodName + " " + code.Duration
					: sql.CommandText + " " + sql.Duration;
			}
			// Sorting makes the comparison independent of the order in which the store returns
			// rows.
			Array.Sort(rows);
			return rows;
		}
	}

	public class WizardExportTests : WizardTest
	{
		[Fact]
		public void ExportWizardWritesTheChosenStoresToOneFile()
		{
			Module.Initialize();
			Module.BeginProfiling(true, true, true);
			// Two code events and one SQL event are recorded between BeginProfiling and
			// EndProfiling.
			Profiled("code:3:Web:Page:Render", "code:4:Web:Page:Load", "sql:10::SELECT 1");
			Module.EndProfiling(true);

			// Code and SQL: a "Combined" file with the offsets of its two sections.
			string plain = Path.Combine(Folder, "plain.buffer");
			Assert.Equal(Exported, Export(plain, true, true, false, false));
			// A Combined file starts with a length-prefixed type string and then two Int64
			// offsets, one for the code section and one for the SQL section.
			using (BinaryReader reader = new BinaryReader(File.OpenRead(plain)))
			{
				Assert.Equal("Combined", reader.ReadString());
				long codeOffset = reader.ReadInt64();
				long sqlOffset = reader.ReadInt64();
				reader.BaseStream.Position = codeOffset;
				Assert.Equal("Code:2:5", reader.ReadString());
				reader.BaseStream.Position = sqlOffset;
				Assert.Equal("SQL:1:5", reader.ReadString());
			}

			// All three, compressed: an "Enhanced" file; the Firebird GC store holds no messages.
			string all = Path.Combine(Folder, "all.buffer");
			Assert.Equal(Exported, Export(all, true, true, true, true));
			using (BinaryReader reader = new BinaryReader(File.OpenRead(all)))
			{
				Assert.Equal("Enhanced", reader.ReadString());
				// In the Enhanced layout a zero Int64 comes before the three section offsets.
				Assert.Equal(0L, reader.ReadInt64());
				long[] offsets = new long[] { reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64() };
				// The GC section is expected to be empty, because the GC store holds no messages.
				string[] headers = new string[] { "Code:2:5", "SQL:1:5", "GC:0:0" };
				for (int i = 0; i < 3; i++)
				{
					reader.BaseStream.Position = offsets[i];
					Assert.Equal(headers[i], reader.ReadString());
				}
			}
		}
	}

	public class WizardImportTests : WizardTest
	{
		[Fact]
		public void ImportWizardFillsEmptyStoresFromBuffersAndExportFiles()
		{
			Module.Initialize();
			string codeBuffer = CodeProfilerService.PublishedService.EnableZeroImpact();
			string sqlBuffer = SqlProfilerService.PublishedService.EnableZeroImpact();
			Module.BeginProfiling(true, true, false);
			Profiled("code:3:Web:Page:Render", "code:4:Data:Query:Run", "sql:10::SELECT 1", "sql:20:Deadlock victim:UPDATE t SET a = 1");
			Module.EndProfiling(true);
			CodeProfilerService.PublishedService.DisableZeroImpact();
			SqlProfilerService.PublishedService.DisableZeroImpact();
			Assert.Equal(0, Module.CodeStore.Count);

			// Single-kind buffers, one through the fast inserter.
			Assert.Equal(Imported, Import(codeBuffer, true));
			// A fast import must run the progress bar to 100.
			Assert.Equal(100, Progress);
			Assert.Equal(Imported, Import(sqlBuffer, false));
			string[] code = Rows(Module.CodeStore);
			string[] sql = Rows(Module.SqlStore);
			Assert.Equal(new string[] { "Data/Run 4", "Web/Render 3" }, code);
			Assert.Equal(new string[] { "SELECT 1 10", "UPDATE t SET a = 1 20" }, sql);

			// The export file of all stores, back into emptied stores.
			string export = Path.Combine(Folder, "export.buffer");
			Assert.Equal(Exported, Export(export, true, true, true, false));
			// The stores are cleared so the re-import must restore exactly the same sorted rows,
			// with no duplicates.
			Module.CodeStore.Clear();
			Module.SqlStore.Clear();
			Assert.Equal(0, Module.SqlStore.Count);
			Assert.Equal(Imported, Import(export, false));
			Assert.Equal(code, Rows(Module.CodeStore));
			Assert.Equal(sql, Rows(Module.SqlStore));

			// A file that is no buffer ends in the error message.
			string corrupt = Path.Combine(Folder, "corrupt.buffer");
			File.WriteAllText(corrupt, "nonsense");
			// A file that isn't a buffer ends with the wizard's error message rather than an
			// exception.
			Assert.Equal("An error occurred while importing data.", Import(corrupt, false));
		}
	}

	public class WizardConfigurationTests : WizardTest
	{
		[Fact]
		public void ConfigurationWizardAppliesItsChoicesOnFinish()
		{
			Module.Initialize();
			ConfigurationWizardForm wizard = new ConfigurationWizardForm();
			wizard.SetWizardData("IsStartup", true);
			wizard.Show();
			// Clearing this box is checked later as RegistrySettings.ShowWizardOnStartup being
			// false.
			Find<CheckBox>(wizard, "startupCheck").Checked = false;
			Next(wizard);
			Find<RadioButton>(wizard, "radioPartialErrors").Checked = true;
			Next(wizard);
			Find<CheckBox>(wizard, "gcCheck").Checked = true;
			Next(wizard);
			Find<NumericUpDown>(wizard, "sqlDuration").Value = 5;
			Find<NumericUpDown>(wizard, "codeDuration").Value = 2;
			Find<CheckBox>(wizard, "nestedSqlCheck").Checked = true;
			Next(wizard);
			Find<RadioButton>(wizard, "radioAt").Checked = true;
			// Start is set 2 s ahead, and 0.05 minutes of duration makes 3 s of profiling.
			Find<DateTimePicker>(wizard, "startTimePicker").Value = DateTime.Now.AddSeconds(2);
			Find<CheckBox>(wizard, "stopCheck").Checked = true;
			Find<NumericUpDown>(wizard, "durationMinutes").Value = 0.05m;
			Next(wizard);
			string summary = Find<TextBox>(wizard, "summaryText").Text;
			Assert.Contains("PartialErrors, with group communication messages", summary);
			// Next on the summary page finishes the wizard and disposes it, so its choices are
			// applied at this point.
			Next(wizard);
			Assert.True(wizard.IsDisposed);

			Project project = Module.ActiveProject;
			Assert.Equal(5, project.SqlTraceDurationFilter);
			Assert.Equal(2, project.CodeTraceDurationFilter);
			Assert.True(project.SqlTraceNestedSqlFilter);
			Assert.True(project.SqlTraceCaptureOnlyErrors);
			SqlProfilerService sqlService = SqlProfilerService.PublishedService;
			Assert.True(sqlService.CaptureOnlyErrors);
			Assert.True(sqlService.NestedSqlFilter);
			Assert.Equal(5, sqlService.DurationFilter);
			Assert.False(sqlService.DiscardData, "discard");
			Assert.False(RegistrySettings.ShowWizardOnStartup, "startup");

			// Profiling of code, SQL and GC starts at the start time and stops after three seconds.
			Assert.False(CodeProfilerService.ProfilerEnabledCode, "early " + DateTime.Now + " " + summary);
			// Waits up to 10 s for all three profilers to start, then up to 10 s for all three to
			// stop again.
			Pump(() => CodeProfilerService.ProfilerEnabledCode && SqlProfilerService.ProfilerEnabledSql && GCProfilerService.ProfilerEnabledGC, 10000);
			Pump(() => !CodeProfilerService.ProfilerEnabledCode && !SqlProfilerService.ProfilerEnabledSql && !GCProfilerService.ProfilerEnabledGC, 10000);
		}
	}
}
