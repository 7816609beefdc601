// Stand-in for a profiled process. The real ones run the maker's native CLR profiler, which can't
// run here. This one plays such a process: while the Profiler's shared switches say that profiling
// of a kind is on, it hands the events of that kind given on its command line to the running
// Profiler's services, over .NET Remoting, in the buffer record format the services read.
//
//   ProfiledProcess [-w seconds] event...
//     code:<ms>:<category>:<subcategory>:<method>   a method call, at top level
//     sql:<ms>:<error>:<command text>               a statement, inside the last call given before
//                                                   it; an empty error means it succeeded
//     gc:<channel>:<sender>:<receiver>              a message sent and received
//   -w waits up to that many seconds for profiling of some kind to be on.
// It prints how many events of each kind it sent, and exits with 1 when a service can't be reached.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;

namespace Brareza.Stubs
{
	public class ProfiledProcess
	{
		public static int Main(string[] args)
		{
			int waitSeconds = 0;
			int first = 0;
			if (args.Length > 1 && args[0] == "-w")
			{
				waitSeconds = int.Parse(args[1]);
				first = 2;
			}

			DateTime until = DateTime.Now.AddSeconds(waitSeconds);
			while (!CodeProfilerService.ProfilerEnabledCode && !SqlProfilerService.ProfilerEnabledSql && !GCProfilerService.ProfilerEnabledGC && DateTime.Now < until)
			{
				Thread.Sleep(100);
			}
			bool code = CodeProfilerService.ProfilerEnabledCode;
			bool sql = SqlProfilerService.ProfilerEnabledSql;
			bool gc = GCProfilerService.ProfilerEnabledGC;

			MemoryStream codeData = new MemoryStream();
			MemoryStream sqlData = new MemoryStream();
			BinaryWriter codeWriter = new BinaryWriter(codeData);
			BinaryWriter sqlWriter = new BinaryWriter(sqlData);
			MemoryStream gcData = new MemoryStream();
			BinaryWriter gcWriter = new BinaryWriter(gcData);
			int codeCount = 0;
			int sqlCount = 0;
			int gcCount = 0;
			Guid lastCall = Guid.Empty;

			Process process = Process.GetCurrentProcess();
			string processName = process.ProcessName;
			int threadID = Thread.CurrentThread.ManagedThreadId;
			string stackTrace = Environment.StackTrace;

			for (int i = first; i < args.Length; i++)
			{
				string[] parts = args[i].Split(new char[] { ':' }, args[i].StartsWith("sql:") ? 4 : 5);
				if (parts[0] == "gc")
				{
					if (!gc) continue;
					SendEvent send = new SendEvent();
					send.MessageID = Guid.NewGuid();
					send.Channel = parts[1];
					send.Sender = parts[2];
					send.SenderProcessName = processName;
					send.SendTime = DateTime.Now;
					send.Destination = new string[] { parts[3] };
					gcWriter.Write((int)SecurityProfilerDataType.Send);
					SendEvent.Write(send, gcWriter);

					ReceiveEvent receive = new ReceiveEvent();
					receive.MessageID = send.MessageID;
					receive.Receiver = parts[3];
					receive.ReceiverProcessName = processName;
					receive.ReceiveTime = DateTime.Now;
					gcWriter.Write((int)SecurityProfilerDataType.Receive);
					ReceiveEvent.Write(receive, gcWriter);
					gcCount++;
					continue;
				}
				double duration = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
				if (parts[0] == "code")
				{
					lastCall = Guid.NewGuid();
					if (!code) continue;
					codeWriter.Write(1);
					codeWriter.Write(lastCall.ToString());
					codeWriter.Write(parts[4]);
					codeWriter.Write(parts[2]);
					codeWriter.Write(parts[3]);
					codeWriter.Write(stackTrace);
					codeWriter.Write(0);
					codeWriter.Write(AppDomain.CurrentDomain.FriendlyName);
					codeWriter.Write(threadID);
					codeWriter.Write(processName);
					codeWriter.Write(Environment.UserName);
					codeWriter.Write(DateTime.Now.Ticks);
					codeWriter.Write(0);
					codeWriter.Write(Guid.Empty.ToString());

					codeWriter.Write(2);
					codeWriter.Write(lastCall.ToString());
					codeWriter.Write(duration);
					codeWriter.Write(0);
					codeWriter.Write(0);
					codeCount++;
				}
				else if (parts[0] == "sql")
				{
					if (!sql) continue;
					Guid operation = Guid.NewGuid();
					sqlWriter.Write((int)SqlProfilerDataType.ExecuteEvent);
					sqlWriter.Write(operation.ToString());
					sqlWriter.Write(parts[3]);
					sqlWriter.Write(parts[3]);
					sqlWriter.Write(30);
					sqlWriter.Write(stackTrace);
					sqlWriter.Write(DateTime.Now.Ticks);
					sqlWriter.Write(processName);
					sqlWriter.Write(threadID);
					sqlWriter.Write("master");
					if (lastCall == Guid.Empty)
					{
						sqlWriter.Write(0);
					}
					else
					{
						sqlWriter.Write(1);
						sqlWriter.Write(lastCall.ToString());
					}

					sqlWriter.Write((int)SqlProfilerDataType.EndEvent);
					sqlWriter.Write(operation.ToString());
					sqlWriter.Write(duration);
					sqlWriter.Write(parts[2]);
					sqlCount++;
				}
			}

			try
			{
				if (codeCount > 0)
				{
					((CodeProfilerService)Activator.GetObject(typeof(CodeProfilerService), CodeProfilerServiceControl.Default.RemoteUrl)).ReceiveEvents(codeData.ToArray());
				}
				if (sqlCount > 0)
				{
					((SqlProfilerService)Activator.GetObject(typeof(SqlProfilerService), SqlProfilerServiceControl.Default.RemoteUrl)).ReceiveEvents(sqlData.ToArray());
				}
				if (gcCount > 0)
				{
					((GCProfilerService)Activator.GetObject(typeof(GCProfilerService), GCProfilerServiceControl.Default.RemoteUrl)).ReceiveEvents(gcData.ToArray());
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}

			Console.WriteLine("code " + codeCount + " sql " + sqlCount + " gc " + gcCount);
			return 0;
		}
	}
}
