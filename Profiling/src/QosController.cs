using System;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Threading;
using System.IO;

using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.CodeProfiling;

namespace Brareza.Profiling {
	/// <summary>
	/// Samples the service's event rate, the data store's save rate and the backlog on a background
	/// thread, and switches disk buffering on or off once a decision holds for several intervals in
	/// a row.
	/// </summary>
	internal class QosController {

		private ProfilerService service;
		private QosTriggers triggers;
		private Thread thread;
		private string serviceTypeName;
		private string bufferDrive;

		private bool diskSpaceSuspend;

		private int actionCycles;
		private int actionPending = -1;

		/// <summary>
		/// Leaves every field null and starts no thread, so Service returns null and Run is never
		/// scheduled.
		/// </summary>
		public QosController(ProfilerService service) {
		}

		public QosController(ProfilerService service, bool consoleMode) {
			// With a null service no thread starts and Service stays null.
			if (service == null) return;
			this.service = service;
			this.serviceTypeName = service.GetType().Name;

			if (consoleMode) triggers = new ConsoleQosTriggers();
			else triggers = new GuiQosTriggers();

			thread = new Thread(new ThreadStart(Run));
			// Background so the monitoring loop never keeps the process alive at shutdown.
			thread.IsBackground = true;
			thread.Start();
		}

		public ProfilerService Service {
			get { return service; }
		}

		/// <summary>
		/// Enable and disable thresholds are apart (ratio 2.0 vs 1.0, backlog 4000 vs 100) so
		/// buffering does not flip on and off around one value.
		/// </summary>
		private class QosTriggers {
			public double EnableBufferingRatio;
			public double DisableBufferingRatio;
			public int EnableMinRate;
			public int DisableMaxRate;
			public int EnableBacklog;
			public int DisableBacklog;
			public int MinSustainedIntervals;
			public int QosInterval;

			public QosTriggers(double enableBufferingRatio, double disableBufferingRatio,
				int enableMinRate, int disableMaxRate, int enableBacklog, int disableBacklog,
				int minSustainedIntervals, int qosInterval) {

				this.EnableBufferingRatio = enableBufferingRatio;
				this.DisableBufferingRatio = disableBufferingRatio;
				this.EnableMinRate = enableMinRate;
				this.DisableMaxRate = disableMaxRate;
				this.EnableBacklog = enableBacklog;
				this.DisableBacklog = disableBacklog;
				this.MinSustainedIntervals = minSustainedIntervals;
				this.QosInterval = qosInterval;
			}

		}

		private class GuiQosTriggers : QosTriggers {
			public GuiQosTriggers()
				: base(2.0, 1.0, 200, 400, 4000, 100, 3, 1500) {

			}
		}

		private class ConsoleQosTriggers : QosTriggers {
			public ConsoleQosTriggers()
				: base(2.0, 1.0, 200, 400, 4000, 100, 3, 1500) {
			}
		}

		private void Run() {
			try {
				while (true) {
					// -1 means no action, 0 enables buffering, 1 disables it.
					int threadAction = -1;

					double serviceRate = service.RateTracker.Rate;

					// Monitor available disk space, to avoid running out and freezing the machine:
					if (diskSpaceSuspend || service.BufferState == ServiceBufferState.Enabled || service.BufferState == ServiceBufferState.ZeroImpact) {
						// Checked before the state machine so a low-disk suspend already vetoes an
						// enable in this same cycle.
						MonitorDiskSpace();
					}

					// The QoS monitoring algorithm triggers on the combination of:
					// +  Sustained data input rate above some threshold, and...
					// +  Sustained latency (service.RateTracker.Rate / dataStore.RateTracker.Rate) above some threshold, or...
					// +  Sustained backlog (number of worker threads processing events) above some threshold

					if (service.BufferState != ServiceBufferState.ZeroImpact) {

						// First obtain sustained rate and backlog tracking data from objects that collect it:
						double dataStoreRate;
						SqlServerDataStoreSql sqlStore = service.DataStore as SqlServerDataStoreSql;
						SqlServerDataStoreCode codeStore;
						FbDataStoreSql fbSqlStore;
						FbDataStoreCode fbCodeStore;

						if (sqlStore != null) {
							dataStoreRate = sqlStore.RateTracker.Rate;
						} else if ((codeStore = service.DataStore as SqlServerDataStoreCode) != null) {
							dataStoreRate = codeStore.RateTracker.Rate;
						} else if ((fbSqlStore = service.DataStore as FbDataStoreSql) != null) {
							dataStoreRate = fbSqlStore.RateTracker.Rate;
						} else if ((fbCodeStore = service.DataStore as FbDataStoreCode) != null) {
							dataStoreRate = fbCodeStore.RateTracker.Rate;
						} else {
							// An unknown store type gives rate 0, which skips the ratio test below
							// and leaves only the backlog rules.
							dataStoreRate = 0;
						}

						int serviceBacklog = service.Backlog;


						// Evaluate QoS state machine:
						if (serviceBacklog > triggers.EnableBacklog) {
							if (service.BufferState != ServiceBufferState.Enabled) {
								threadAction = 0;
							} else {
								threadAction = -1;
							}
						} else if (serviceBacklog < triggers.DisableBacklog) {
							if (service.BufferState == ServiceBufferState.Enabled) {
								threadAction = 1;
							} else {
								threadAction = -1;
							}
						}

						// The ratio test only runs when the backlog is between the two thresholds,
						// so backlog decisions win. Example: 900 events/s against 300 saved/s
						// gives ratio 3.0, which enables buffering.
						if (threadAction == -1 && dataStoreRate > 0 && serviceBacklog >= triggers.DisableBacklog && serviceBacklog <= triggers.EnableBacklog) {
							double rateRatio = serviceRate / dataStoreRate;

							if (service.BufferState != ServiceBufferState.Enabled) {
								if (serviceRate >= triggers.EnableMinRate && rateRatio >= triggers.EnableBufferingRatio) {
									threadAction = 0;
								} else {
									threadAction = -1;
								}
							} else {
								if (serviceRate <= triggers.DisableMaxRate && rateRatio <= triggers.DisableBufferingRatio) {
									threadAction = 1;
								} else {
									threadAction = -1;
								}
							}
						}

						// Action sustain logic (disables spurious QoS actions):
						if (actionPending != threadAction) {
							actionPending = threadAction;
							actionCycles = 1;
						} else actionCycles++;

						// Override buffering window if the buffer drive is too low on disk space.
						if (diskSpaceSuspend && actionPending == 0) {
							actionPending = -1;
						}

						// Take action:
						if (actionPending != -1 && actionCycles >= triggers.MinSustainedIntervals) {
							switch (actionPending) {
							case 0:
								service.EnableBuffer();
								DumpQos(serviceRate, dataStoreRate, serviceBacklog, "Disk caching enabled.");
								break;
							case 1:
								service.DisableBuffer();
								DumpQos(serviceRate, dataStoreRate, serviceBacklog, "Disk caching disabled.");
								break;
							}

							// Cancel the pending action and start over again:
							actionPending = -1;
							actionCycles = 0;
						}
					}
					// Exceptions are caught outside the loop, so one failure ends monitoring for
					// good after it is traced.
					Thread.Sleep(triggers.QosInterval);
				}

			} catch (Exception x) {
				Trace.WriteLine(x.ToString());
			}
		}

		/// <summary>
		/// Finds the drive of the next buffer file, asks WMI for its size and free space, and
		/// suspends or resumes buffering around low-space thresholds.
		/// </summary>
		private void MonitorDiskSpace() {

			// First, we obtain the path where process data will be buffered for the next
			// slice window of events, and extract the first part of it w/o directory info:
			string nextBufferPath = service.CurrentBufferPath;

			if (nextBufferPath == null || nextBufferPath.Length == 0) return;

			ManagementObject diskObject = null;
			string drive;
			int colonPos;

			// While suspended the drive found earlier is reused, because DiscardData set during
			// suspension would otherwise make the check return early and never resume.
			if (!diskSpaceSuspend) {
				if (service.DiscardData) {
					// Disk space monitoring is only needed when we're buffering to disk:
					return;
				} else {
					colonPos = nextBufferPath.IndexOf(Path.VolumeSeparatorChar);
				}

				if (colonPos > 0) {
					drive = nextBufferPath.Substring(0, colonPos + 1).ToUpper();
				} else {
					// No volume identifier in path - assume current drive:
					string currentDir = Environment.CurrentDirectory;
					colonPos = currentDir.IndexOf(Path.VolumeSeparatorChar);
					// If the current directory has no separator, colonPos is -1 and Substring(0,
					// 0) yields an empty drive name.
					drive = currentDir.Substring(0, colonPos + 1).ToUpper();
				}

				bufferDrive = drive;

			} else {
				if (bufferDrive == null) return;

				drive = bufferDrive;
			}

			// Now, we buld a drive description and use WMI to obtain the total space on the
			// drive and its free space at the moment:
			string wmiClassName = "Win32_LogicalDisk";
			// Escapes backslashes and quotes for the WMI query string literal.
			string driveExpr = "Name=\"" + drive.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
			SelectQuery query = new SelectQuery(wmiClassName,
				driveExpr,
				new String[] { "Size", "FreeSpace" });

			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
			ManagementObjectCollection results = searcher.Get();
			diskObject = null;

			foreach (ManagementObject mo in results) {
				diskObject = mo;
				break;
			}

			if (diskObject != null) {
				ulong totalSpace = Convert.ToUInt64(diskObject["Size"]);
				ulong freeSpace = Convert.ToUInt64(diskObject["FreeSpace"]);

				// suspend buffering when free space drops below 5% of the disk's total size,
				// and resume once it is back at 10% or more.
				double diskSpaceRatio = (double)freeSpace / (double)totalSpace;

				if (diskSpaceRatio < 0.05) {
					if (!diskSpaceSuspend) {
						Trace.WriteLine("Warning: Low disk space on drive '" + bufferDrive + "'.");
						if (service.BufferState == ServiceBufferState.Enabled) {
							service.DisableBuffer();
							diskSpaceSuspend = true;
						} else if (service.BufferState == ServiceBufferState.ZeroImpact) {
							service.DiscardData = true;
							diskSpaceSuspend = true;
						}
					}
				} else if (diskSpaceRatio >= 0.1) {
					if (diskSpaceSuspend) {
						diskSpaceSuspend = false;

						// Only the zero-impact path set DiscardData, so only it is cleared;
						// buffering disabled in Enabled state is left for the QoS loop to
						// re-enable.
						if (service.BufferState == ServiceBufferState.ZeroImpact)
							service.DiscardData = false;
					}
				}
			}
		}

		private void DumpQos(double serviceRate, double dataStoreRate, int backlog, string message) {
			StringBuilder sb = new StringBuilder();

			sb.Append(serviceTypeName);
			sb.Append(": QoS Control");
			sb.Append(Environment.NewLine);
			sb.Append("    Service rate: ");
			sb.Append(Math.Round(serviceRate, 4));
			sb.Append(Environment.NewLine);
			sb.Append("    Data store rate: ");
			sb.Append(Math.Round(dataStoreRate, 4));
			sb.Append(Environment.NewLine);
			sb.Append("    Rate ratio: ");

			if (dataStoreRate > 0) {
				sb.Append(Math.Round(serviceRate / dataStoreRate, 4));
			} else {
				sb.Append("Infinite.");
			}

			sb.Append(Environment.NewLine);
			sb.Append("    Service backlog: ");
			sb.Append(backlog);
			sb.Append(Environment.NewLine);
			sb.Append(message);

			Trace.WriteLine(sb.ToString());
		}

	}
}
