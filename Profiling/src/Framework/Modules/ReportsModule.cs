/*
 * Owns a report repository. The first Initialize loads the reports built into this assembly, and
 * ImportReports adds reports from XML or assembly files. RunReportBatch runs reports one after
 * another, polls until each completes, renders the result DataSet as HTML and writes it to either
 * the given path or a free, date-stamped name under the application base. Progress callbacks are
 * traced only when something changes: the three progress fields hold the last logged values and
 * are cleared after each batch.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Collections;
using System.Xml;

using Brareza.Diagnostics.Support;
using Brareza;

using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.Framework.Modules
{
	public class ReportsModule
	{
		public const string ModuleName = "Reports";

		ReportRepository repository = new ReportRepository();

		/// <summary>
		/// Ensures the executing assembly is imported only once, however often Initialize is
		/// called.
		/// </summary>
		bool initialized;
		string reportProgressStatus;
		int reportProgressPercent;
		string reportProgressName;

		public void Initialize()
		{
			if(this.initialized) return;
			this.initialized = true;

			this.repository.ImportAssembly(Assembly.GetExecutingAssembly());
		}

		public ReportRepository Repository
		{
			get
			{
				return this.repository;
			}
		}

		public virtual void ImportReports(string path)
		{
			string extension = Path.GetExtension(path);
			// The extension is compared case-insensitively, so ".XML" also goes to ImportXml under
			// "Custom". Any other file, including one with no extension, is loaded as an assembly.
			if(extension.ToLower() == ".xml")
			{
				this.repository.ImportXml("Custom", path);
			}
			else
			{
				this.repository.ImportAssemblyFile(path);
			}
		}

		public IReport ExecutiveSummaryReport
		{
			get
			{
				return this.GetReport("$\\Standard\\Executive Summary Report");
			}
		}

		public IReport PerformanceReport
		{
			get
			{
				return this.GetReport("$\\Standard\\Code\\Performance Report");
			}
		}

		public IReport GetReport(string reportPath)
		{
			return this.repository.GetReport(reportPath);
		}

		void ReportBatchProgressCallback(ReportHandle report, string status, int percentComplete)
		{
			// Logs only when the name, status or percentage differs from the last logged values,
			// so repeated identical callbacks produce a single trace line.
			if( this.reportProgressName != report.Report.Name ||
				this.reportProgressStatus != status ||
				this.reportProgressPercent != percentComplete)
			{
				Trace.WriteLine(report.Report.Name + ": " + status + " (" + percentComplete + "%)");

				this.reportProgressName = report.Report.Name;
				this.reportProgressStatus = status;
				this.reportProgressPercent = percentComplete;
			}
		}

		public string FindNextFileName(IReport report, string extension)
		{
			if(!extension.StartsWith(".")) extension = "." + extension;

			DateTime now = DateTime.Now;
			string reportName = report.Name;
			StringBuilder sb = new StringBuilder();
			// Keeps only letters, digits and spaces so the name is usable in a file name. For
			// example, "Code: Perf/Report" becomes "Code PerfReport".
			for(int i = 0; i < reportName.Length; i++)
			{
				char c = reportName[i];
				if(char.IsLetterOrDigit(c) || c == ' ')
				{
					sb.Append(c);
				}
			}

			// The prefix is the application base plus the cleaned name plus "-year-month-day",
			// with the numbers not zero-padded.
			string prefix =
				AppDomain.CurrentDomain.SetupInformation.ApplicationBase +
				sb.ToString() + "-" +
				now.Year + "-" +
				now.Month + "-" +
				now.Day;

			return FindNextFileName(prefix, extension, 99);
		}

		/// <summary>
		/// Tries prefix+suffix first, then prefix+" (1)"+suffix, and so on up to " (namesToTry-1)".
		/// With 99 that gives 99 candidates; if all exist the result is null. An exception from
		/// File.Exists just skips that candidate.
		/// </summary>
		private static string FindNextFileName(string prefix, string suffix, int namesToTry)
		{
			int i = 0;
			string fileName;

			do
			{
				if(i == 0)
				{
					fileName = prefix + suffix;
				}
				else
				{
					fileName = prefix + " (" + i + ")" + suffix;
				}

				try
				{
					if(!File.Exists(fileName))
					{
						return fileName;
					}
				}
				catch{}

				i++;
			}while(i < namesToTry);

			return null;
		}

		/// <summary>
		/// Runs each report in turn and writes it as HTML. The batch continues past a failing
		/// report and returns false if any report was missing, could not be named, failed to run or
		/// could not be written.
		/// </summary>
		public bool RunReportBatch(string[] reports, string[] reportOutputFiles)
		{
			bool succeeded = true;

			Hashtable parameters = new Hashtable();

			// The casts require both published services to use the SQL Server data stores; any
			// other store type makes the cast throw, which ends the batch.
			parameters["SQL"] = ((SqlServerDataStoreSql)SqlProfilerService.PublishedService.DataStore).ReadConnection;
			parameters["Code"] = ((SqlServerDataStoreCode)CodeProfilerService.PublishedService.DataStore).ReadConnection;

			Hashtable reportContext = new Hashtable();
			reportContext["BatchMode"] = "BatchMode";

			ReportProgressCallback progressCallback = new ReportProgressCallback(ReportBatchProgressCallback);

			int reportIndex = 0;
			foreach(string reportPath in reports)
			{
				// The report is looked up in the current application's ReportsModule repository,
				// which need not be this instance's.
				IReport report = ProfilerApplication.CurrentApplication.ReportsModule.Repository.GetReport(reportPath);
				if(report == null)
				{
					Trace.WriteLine("Report not found: " + reportPath);
					succeeded = false;
					// reportIndex is advanced on every path through the loop so it stays aligned
					// with reportOutputFiles.
					reportIndex++;
					continue;
				}

				// A short, missing or null output array entry falls back to a generated file name.
				string reportOutputFile =
					(reportOutputFiles != null && reportIndex < reportOutputFiles.Length)
					? reportOutputFiles[reportIndex]
					: null;

				if(reportOutputFile == null)
				{
					reportOutputFile = this.FindNextFileName(report, "htm");
					if(reportOutputFile == null)
					{
						Trace.WriteLine("Unable to allocate file name for report output: " + reportPath);
						succeeded = false;
						reportIndex++;
						continue;
					}
				}

				Trace.WriteLine("Writing report (" + reportPath + ") to file: " + reportOutputFile);

				DataSetResultsWriter resultsWriter = new DataSetResultsWriter(report.Name);
				ReportHandle reportHandle = report.BeginRun(resultsWriter, parameters, reportContext, progressCallback);
				// Polls every 500 ms with no timeout, which blocks the calling thread until the
				// report finishes.
				while(!report.IsComplete(reportHandle))
				{
					Thread.Sleep(500);
				}
				// EndRun is called before GetError reads the run's outcome.
				report.EndRun(reportHandle);

				Exception exception = report.GetError(reportHandle);
				if(exception != null)
				{
					Trace.WriteLine("Report failed (" + reportPath + "): " + exception.Message);
					Trace.WriteLine(exception.ToString());
					succeeded = false;
				}
				else
				{
					try
					{
						// The file is overwritten, not appended to, and is written as UTF-8 with
						// no byte order mark.
						using(StreamWriter writer = new StreamWriter(reportOutputFile, false, new UTF8Encoding(false, false)))
						{
							XmlTextWriter textWriter = new XmlTextWriter(writer);
							new HtmlRenderer().Render(resultsWriter.DataSet, textWriter);
							textWriter.Flush();
							writer.Flush();
						}
					}
					catch(Exception exc)
					{
						Trace.WriteLine("Report failed (" + reportPath + "): " + exc.Message);
						Trace.WriteLine(exc.ToString());
						succeeded = false;
					}
				}

				reportIndex++;
			}

			// Clearing the last logged progress makes the next batch trace its first callback.
			this.reportProgressName = null;
			this.reportProgressPercent = 0;
			this.reportProgressStatus = null;

			return succeeded;
		}
	}
}
