/*
 * Parses a profiler's command-line arguments into option fields that callers read through matching
 * read/write properties. The constructor hands the array to ParseCommandLine, which walks it with
 * a shared index that ParseCommandLineArg moves past each switch and past any values the switch
 * consumes. An argument is either a two-character colon preset that sets several options at once,
 * or a dash or slash switch chosen by its second character. Report names and their output paths go
 * into two arrays kept the same length, where null marks a report with no output path. A missing
 * or malformed value throws an Exception whose message names what was expected.
 */
using System;

namespace Brareza.Profiling
{
	/// <summary>
	/// Manages command line options specified by the user.
	/// </summary>
	public class ProfilerCommandLineOptions
	{
		private bool forceLocalDB;
		private bool showHelp;
		private bool logToFile;
		private bool nonInteractive;
		/// <summary>
		/// Starts true, and only the -w switch clears it.
		/// </summary>
		private bool requireSingleInstance = true;
        private CloUIControlType serviceRestartMode;
		private bool consoleMode;
		private CloUIControlType autoUpdateMode;
		private string defaultProjectFile;
		private CloTraceType defaultTraceType;
		private bool zeroImpactMode;
		private string zeroImpactPath;
		private bool importAfterTrace;
		private bool useFastInserter;
		/// <summary>
		/// MinValue stays in place when -s is not given, so it marks an unset start time.
		/// </summary>
		private DateTime startTime = DateTime.MinValue;
		/// <summary>
		/// MinValue stays in place when -e is not given, so it marks an unset duration.
		/// </summary>
		private TimeSpan duration = TimeSpan.MinValue;
		private string[] reportsToRun;
		/// <summary>
		/// Index-aligned with reportsToRun: every branch that appends a report also appends exactly
		/// one entry here, null when no path followed.
		/// </summary>
		private string[] reportOutputFiles;
		private string[] buffersToImport;
		private bool launchUI;
		/// <summary>
		/// Stays -1 unless -x supplies a value; -y does the same for the code filter below.
		/// </summary>
		private int defaultSqlDurationFilter = -1;
		private int defaultCodeDurationFilter = -1;
		private bool defaultNestedSqlFilter;
		private CloRemoteCommandType remoteCommand;
		private bool disablePerformanceCounters;
    
		/// <summary>
		/// Parsing happens inside the constructor, so any parse Exception escapes from the
		/// constructor itself.
		/// </summary>
		public ProfilerCommandLineOptions(string[] args)
		{
			ParseCommandLine(args);
		}
	
		/// <summary>
		/// A null or empty array leaves every field at its initial value.
		/// </summary>
		protected virtual void ParseCommandLine(string[] args)
		{
			// default is no parameters
			if (args == null || args.Length == 0)
			{
				return;
			}
	
			int index = 0;
			while(index < args.Length)
			{
				// Each call consumes at least one argument, because ParseCommandLineArg always
				// increments index before it reads the switch.
				ParseCommandLineArg(args, ref index);
			}
		}
	
		protected virtual void ParseCommandLineArg(string[] args, ref int index)
		{
			bool valid = true;
			// Lower-casing makes switches and presets case-insensitive. Index already points past
			// the switch here, so handlers read their values at args[index].
			string arg = args[index++].ToLower();

			// see if this is tracing the top level process that user tracing was launched
			// from (not a service or an external command, but the real command window or
			// process that needs to get terminated when tracing is stopped)
			if (arg[0] == ':' && arg.Length == 2)
			{
				// Presets ':0', ':1', ':2' and ':4' differ only in trace type. ':3' turns tracing
				// off and queues the performance and executive summary reports, each with a null
				// output path.
				switch (arg[1])
				{
					case '0':
						consoleMode = true; zeroImpactMode = true; defaultTraceType = CloTraceType.Partial;
						break;
					case '1':
						consoleMode = true; zeroImpactMode = true; defaultTraceType = CloTraceType.Both;
						break;
					case '2':
						consoleMode = true; zeroImpactMode = true;
						defaultTraceType = CloTraceType.PartialErrors;
						break;
					case '3':
						consoleMode = true; defaultTraceType = CloTraceType.None;
						reportsToRun = AppendToArray(
								reportsToRun,
								@"$\Standard\Code\Performance Report");
						reportOutputFiles = AppendToArray(reportOutputFiles, null);
						reportsToRun = AppendToArray(
								reportsToRun,
								@"$\Standard\Executive Summary Report");
						reportOutputFiles = AppendToArray(reportOutputFiles, null);
						break;
                    case '4':
                        consoleMode = true; zeroImpactMode = true;
                        defaultTraceType = CloTraceType.BothPlusGC;
                        break;
					default:
						valid = false; break;
				}
			}
			// then check switches...
			else if (arg[0] == '-' || arg[0] == '/') 
			{
				// A lone "-" or "/" is rejected as invalid.
				if (arg.Length >= 2)
				{
					// Only the second character is examined, so "-help" behaves exactly like "-h".
					switch (arg[1])
					{
						// remote control switches 
						case 'j':	// service won't auto-restart if it's terminated
							break;
						case 'k':	// service will auto-restart...
							break;
						case 'q':	// exit on completion
							break;
						// old ones that modify how the prog behaves
						case '?':
						case 'h':
							showHelp = true;
							break;
						case 'l':
							logToFile = true;
							break;
						case 'b':
							nonInteractive = true;
							break;
						case 'a':
							if (index < args.Length)
							{
								// Only Skip or Always are accepted. For example "-a yes" maps to
								// Yes, which is outside that set, so the call returns None and the
								// throw below runs.
								autoUpdateMode = ParseUIControlType(
										args[index++],
										CloUIControlType.Skip,
										CloUIControlType.Always);
								if (autoUpdateMode != CloUIControlType.None)
								{
									break;
								}
							}
							throw new Exception("Expected auto-update mode.");

						case 'v':
							if (index < args.Length)
							{
								// Only Always, Yes or No are accepted here; anything else becomes
								// None and falls through to the throw.
								serviceRestartMode = ParseUIControlType(
										args[index++],
										CloUIControlType.Always,
										CloUIControlType.Yes,
										CloUIControlType.No);
								if (serviceRestartMode != CloUIControlType.None)
								{
									break;
								}
							}
							throw new Exception("Expected service restart mode.");

						case 'c':
							consoleMode = true;
							break;
						case 'w':
							requireSingleInstance = false;
							break;
						case 'p':
							if (index < args.Length)
							{
								// The next argument is taken as the project file even if it begins
								// with a dash or slash.
								this.defaultProjectFile = args[index++];
							}
							else
							{
								throw new Exception("Expected project file name.");
							}
							break;
						case '0':
							zeroImpactMode = true;
							try
							{
								// The path is optional. It is consumed only when the next argument
								// exists, is non-empty, and does not begin with '-' or '/'. For
								// example "-0 -c" leaves the path null and lets "-c" be parsed
								// next.
								if (index < args.Length && args[index].Length > 0 &&
									args[index][0] != '-' && args[index][0] != '/')
								{
									this.zeroImpactPath = args[index++];
								}
								else
								{
									zeroImpactPath = null;
								}
							}
							catch
							{
								throw new Exception("Expected zero impact buffer path.");
							}
							break;
						case '1':
							importAfterTrace = true;
							break;
						case 'f':
							useFastInserter = true;
							break;
						case 'u':
							launchUI = true;
							break;
						case 'r':
							// The report name is fixed. The same optional-path test used for -0
							// then decides between the supplied output file and null.
							reportsToRun = AppendToArray(
									reportsToRun,
									@"$\Standard\Code\Performance Report");
							try
							{
								if (index < args.Length && args[index].Length > 0 &&
									args[index][0] != '-' && args[index][0] != '/')
								{
									reportOutputFiles = AppendToArray(
											reportOutputFiles,
											args[index++]);
								}
								else
								{
									reportOutputFiles = AppendToArray(
											reportOutputFiles,
											null);
								}
							}
							catch
							{
								throw new Exception("Expected report output file path.");
							}
							break;
						case 'm':
							reportsToRun = AppendToArray(
									reportsToRun,
									@"$\Standard\Executive Summary Report");
							try
							{
								if (index < args.Length && args[index].Length > 0 &&
									args[index][0] != '-' && args[index][0] != '/')
								{
									reportOutputFiles = AppendToArray(
											reportOutputFiles,
											args[index++]);
								}
								else
								{
									reportOutputFiles = AppendToArray(
											reportOutputFiles,
											null);
								}
							}
							catch
							{
								throw new Exception("Expected report output file path.");
							}
							break;
						case 'n':
							defaultNestedSqlFilter = true;
							break;
						case 'x':
							if (index < args.Length)
							{
								try
								{
									// Int32.Parse throws on non-numeric or out-of-range text; that
									// error is rewrapped with a clearer message.
									defaultSqlDurationFilter = Int32.Parse(args[index++]);
								}
								catch
								{
									throw new Exception(
										"Expected SQL duration in milliseconds.");
								}
								break;
							}
							throw new Exception(
									"Expected SQL duration in milliseconds.");
						case 'y':
							if (index < args.Length)
							{
								try
								{
									defaultCodeDurationFilter = Int32.Parse(
											args[index++]);
								}
								catch
								{
									throw new Exception(
										"Expected code duration in milliseconds.");
								}
								break;
							}
							throw new Exception(
									"Expected code duration in milliseconds.");
						case 'e':
							if (index < args.Length)
							{
								try
								{
									try
									{
										// The first attempt reads TimeSpan text such as
										// "00:30:00". If that fails, the argument is read as a
										// tick count, so "18000000000" also gives 30 minutes.
										// Index advances only after a successful parse.
										duration = TimeSpan.Parse(
												args[index]);
										index++;
									}
									catch
									{
										duration = TimeSpan.FromTicks(
												Int64.Parse(args[index]));
										index++;
									}
								}
								catch
								{
									throw new Exception(
											"Expected profile duration.");
								}
								break;
							}
							throw new Exception(
									"Expected profile duration.");
						case 's':
							if (index < args.Length)
							{
								try
								{
									try
									{
										// The same two-step parse as -e: DateTime text first, then
										// a raw tick count passed to the DateTime constructor.
										startTime = DateTime.Parse(
												args[index]);
										index++;
									}
									catch
									{
										startTime = new DateTime(
												Int64.Parse(args[index]));
										index++;
									}
								}
								catch
								{
									throw new Exception(
											"Expected profile start time.");
								}
								break;
							}
							throw new Exception(
									"Expected profile start time.");
						case 'i':
							if (index < args.Length)
							{
								try
								{
									// The enum name is matched case-insensitively, and the value
									// is consumed even when parsing fails.
									remoteCommand = (CloRemoteCommandType)
											Enum.Parse(
											typeof(CloRemoteCommandType),
											args[index++], true);
								}
								catch
								{
									throw new Exception(
											"Expected remote command.");
								}
								break;
							}
							throw new Exception(
									"Expected remote command.");
						case 't':
							if (index < args.Length)
							{
								try
								{
									defaultTraceType = (CloTraceType)
											Enum.Parse(
											typeof(CloTraceType),
											args[index++], true);
								}
								catch
								{
									throw new Exception(
											"Expected trace type.");
								}
								break;
							}
							throw new Exception(
									"Expected trace type.");
						case 'o':
							disablePerformanceCounters = true;
							break;
						case 'z':
							if (index < args.Length)
							{
								try
								{
									// Unlike -r and -m, the report name comes from the argument
									// list. The optional output path that follows is handled the
									// same way as for those switches.
									reportsToRun = AppendToArray(
											reportsToRun, args[index++]);
								}
								catch
								{
									throw new Exception(
								 			"Expected report name.");
								}
								try
								{
									if (index < args.Length && args[index].Length > 0
											&& args[index][0] != '-' &&
											args[index][0] != '/')
									{
										reportOutputFiles = AppendToArray(
												reportOutputFiles,
												args[index++]);
									}
									else
									{
										reportOutputFiles = AppendToArray(
												reportOutputFiles,
												null);
									}
								}
								catch
								{
									throw new Exception(
										"Expected report output file path.");
								}
								break;
							}
							throw new Exception("Expected report name.");
						case 'd':
							if (index < args.Length)
							{
								try
								{
									// Each -d adds one more buffer path, so the switch may be
									// repeated.
									buffersToImport = AppendToArray(
											buffersToImport,
											args[index++]);
								}
								catch
								{
									throw new Exception("Expected buffer path.");
								}
								break;
							}
							throw new Exception("Expected buffer path.");
						case 'g':
							forceLocalDB = true;
							break;
						default:
							break;
					}
				}
				else
				{
					valid = false;
				}
			}
			else
			{
				valid = false;
			}
			// Only an unknown colon preset, a bare dash or slash, or an argument with no leading
			// colon, dash or slash reaches this point invalid. Value errors have already thrown
			// with their own messages.
			if (!valid)
			{
				throw new Exception("Unrecognized parameter: " + arg);
			}
		}

		/// <summary>
		/// Builds a new array one element longer on every call and copies the old elements across.
		/// A null or empty input yields a single-element array, which may hold null.
		/// </summary>
		private string[] AppendToArray(string[] oldArray, string newValue)
		{
			if (oldArray == null || oldArray.Length == 0)
			{
				return new string[] { newValue }; 
			}
			string[] newArray = new string[oldArray.Length + 1];
			Array.Copy(oldArray, 0, newArray, 0, oldArray.Length);
			newArray[newArray.Length - 1] = newValue;
			return newArray;
		}

		/// <summary>
		/// Setters let a caller override any parsed value after construction.
		/// </summary>
		public bool ForceLocalDB
		{
			get { return forceLocalDB; } set { forceLocalDB = value; }
		}

		public bool ShowHelp
		{
			get { return showHelp; } set { showHelp = value; }
		}

		public bool LogToFile
		{
			get { return logToFile; } set { logToFile = value; }
		}

		public bool NonInteractive
		{
			get { return nonInteractive; } set { nonInteractive = value; }
		}

		public bool RequireSingleInstance
		{
			get { return requireSingleInstance; } set { requireSingleInstance = value; }
		}

		public CloUIControlType ServiceRestartMode
		{
			get { return serviceRestartMode; } set { serviceRestartMode = value; }
		}

		public bool ConsoleMode
		{
			get { return consoleMode; } set { consoleMode = value; }
		}

		public CloUIControlType AutoUpdateMode
		{
			get { return autoUpdateMode; } set { autoUpdateMode = value; }
		}

		public string DefaultProjectFile
		{
			get { return defaultProjectFile; } set { defaultProjectFile = value; }
		}

		public CloTraceType DefaultTraceType
		{
			get { return defaultTraceType; } set { defaultTraceType = value; }
		}

		public bool ZeroImpactMode
		{
			get { return zeroImpactMode; } set { zeroImpactMode = value; }
		}

		public string ZeroImpactPath
		{
			get { return zeroImpactPath; } set { zeroImpactPath = value; }
		}

		public bool ImportAfterTrace
		{
			get { return importAfterTrace; } set { importAfterTrace = value; }
		}

		public bool UseFastInserter
		{
			get { return useFastInserter; } set { useFastInserter = value; }
		}

		public DateTime StartTime
		{
			get { return startTime; } set { startTime = value; }
		}

		public string[] ReportsToRun
		{
			get { return reportsToRun; } set { reportsToRun = value; }
		}

		public string[] ReportOutputFiles
		{
			get { return reportOutputFiles; } set { reportOutputFiles = value; }
		}

		public string[] BuffersToImport
		{
			get { return buffersToImport; } set { buffersToImport = value; }
		}

		public bool LaunchUI
		{
			get { return launchUI; } set { launchUI = value; }
		}

		public TimeSpan Duration
		{
			get { return duration; } set { duration = value; }
		}

		public int DefaultSqlDurationFilter
		{
			get { return defaultSqlDurationFilter; } set { defaultSqlDurationFilter = value; }
		}

		public int DefaultCodeDurationFilter
		{
			get { return defaultCodeDurationFilter; } set { defaultCodeDurationFilter = value; }
		}

		public bool DefaultNestedSqlFilter
		{
			get { return defaultNestedSqlFilter; } set { defaultNestedSqlFilter = value; }
		}

		public CloRemoteCommandType RemoteCommand
		{
			get { return remoteCommand; } set { remoteCommand = value; }
		}

		public bool DisablePerformanceCounters
		{
			get { return disablePerformanceCounters; } set { disablePerformanceCounters = value; }
		}

		/// <summary>
		/// Maps either the one-letter or the full word (for example "y" or "yes") to a value.
		/// Unknown text yields None, and callers treat None as a rejected value.
		/// </summary>
		private CloUIControlType ParseUIControlType(string arg,
				params CloUIControlType[] validValues)
		{
			CloUIControlType result;

			switch (arg.ToLower())
			{
				case "s":
				case "skip":
					result = CloUIControlType.Skip;
					break;
				case "o":
				case "ok":
					result = CloUIControlType.OK;
					break;
				case "y":
				case "yes":
					result = CloUIControlType.Yes;
					break;
				case "n":
				case "no":
					result = CloUIControlType.No;
					break;
				case "c":
				case "cancel":
					result = CloUIControlType.Cancel;
					break;
				case "a":
				case "always":
					result = CloUIControlType.Always;
					break;
				default:
					result = CloUIControlType.None;
					break;
			}

			// A null or empty validValues list accepts every mapped value. Otherwise a mapped
			// value missing from the list is turned into None.
			if (validValues != null && validValues.Length > 0)
			{
				int index = Array.IndexOf(validValues, result);
				if (index < 0)
				{
					return CloUIControlType.None;
				}
			}

			// None is also returned for unknown text even when validValues is empty, so callers
			// must check for it in every case.
			return result;
		}
	}
}
