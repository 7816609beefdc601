using System;
using System.Collections;
using System.IO;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// A code profiling event.
	/// </summary>
	public class CombinedCodeProfilingEvent : CodeProfilerData
	{
		private IDictionary durations = new Hashtable();

		private Guid eventID;
		private string methodName;
		private string category;
		private string subCategory;
		private string stackTrace;
		private string parameters;
		private string appDomainName;
		private int threadID;
		private string processName;
		private string userName;
		private DateTime startTime;
		private int callDepth;
		private Guid parentEventID;

		/// <summary>
		/// Initializes a new instance of the <see cref="CombinedCodeProfilingEvent"/> class.
		/// </summary>
		/// <param name="eventID">The event ID.</param>
		/// <param name="methodName">Name of the method.</param>
		/// <param name="category">The category name.</param>
		/// <param name="subCategory">The subcategory name.</param>
		/// <param name="stackTrace">The stack trace.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="appDomainName">Name of the app domain.</param>
		/// <param name="threadID">The thread ID.</param>
		/// <param name="processName">Name of the process.</param>
		/// <param name="userName">User name.</param>
		/// <param name="startTime">The start time.</param>
		/// <param name="callDepth">The call depth.</param>
		/// <param name="parentEventID">The parent event ID.</param>
		public CombinedCodeProfilingEvent(Guid eventID, string methodName, string category, string subCategory, string stackTrace, string parameters, string appDomainName, int threadID, string processName, string userName, DateTime startTime, int callDepth, Guid parentEventID)
		{
			this.eventID = eventID;
			this.methodName = methodName;
			this.category = category;
			this.subCategory = subCategory;
			this.stackTrace = stackTrace;
			this.parameters = parameters;
			this.appDomainName = appDomainName;
			this.threadID = threadID;
			this.processName = processName;
			this.userName = userName;
			this.startTime = startTime;
			this.callDepth = callDepth;
			this.parentEventID = parentEventID;
		}

		/// <summary>
		/// Gets the ID of the event.
		/// </summary>
		public Guid EventID
		{
			get { return this.eventID; }
		}

		/// <summary>
		/// Gets the name of the method.
		/// </summary>
		public string MethodName
		{
			get { return this.methodName; }
		}

		/// <summary>
		/// Gets the category of the event.
		/// </summary>
		public string Category
		{
			get { return this.category; }
		}

		/// <summary>
		/// Gets the sub-category of the event.
		/// </summary>
		public string SubCategory
		{
			get { return this.subCategory; }
		}

		/// <summary>
		/// Gets the stack trace.
		/// </summary>
		public string StackTrace
		{
			get { return this.stackTrace; }
		}

		/// <summary>
		/// Gets the parameters.
		/// </summary>
		public string Parameters
		{
			get { return this.parameters; }
		}

		/// <summary>
		/// Gets the app domain name.
		/// </summary>
		public string AppDomainName
		{
			get { return this.appDomainName; }
		}

		/// <summary>
		/// Gets the thread ID.
		/// </summary>
		public int ThreadID
		{
			get { return this.threadID; }
		}

		/// <summary>
		/// Gets the name of the process.
		/// </summary>
		public string ProcessName
		{
			get { return this.processName; }
		}

		/// <summary>
		/// Gets the user name.
		/// </summary>
		public string UserName
		{
			get { return this.userName; }
		}

		/// <summary>
		/// Gets the start time.
		/// </summary>
		public DateTime StartTime
		{
			get { return this.startTime; }
		}

		/// <summary>
		/// Gets the call depth.
		/// </summary>
		public int CallDepth
		{
			get { return this.callDepth; }
		}

		/// <summary>
		/// Gets the ID of the parent event.
		/// </summary>
		public Guid ParentEventID
		{
			get { return this.parentEventID; }
		}

		/// <summary>
		/// Gets the durations.
		/// </summary>
		public IDictionary Durations
		{
			get { return this.durations; }
		}

		/// <summary>
		/// Adds a duration.
		/// </summary>
		/// <param name="subOperationName">The name of the sub-operation.</param>
		/// <param name="duration">The duration.</param>
		/// <param name="subOpCount">The number of sub-operations.</param>
		public void AddDuration(string subOperationName, double duration, int subOpCount)
		{
			// Calling again with the same name replaces the earlier values instead of adding to
			// them.
			SubOperationData subOperation = (SubOperationData) this.durations[subOperationName];

			if(subOperation == null)
			{
				subOperation = new SubOperationData();
				this.durations[subOperationName] = subOperation;
			}

			subOperation.OperationDuration = duration;
			subOperation.OperationCount = subOpCount;
		}

		/// <summary>
		/// Gets the total duration.
		/// </summary>
		public double Duration
		{
			get
			{
				// The total duration is the entry stored under the empty-string name. If it is
				// absent, the total is 0.
				SubOperationData subOperation = (SubOperationData) this.durations[String.Empty];

				if(subOperation == null)
				{
					return 0;
				}

				return subOperation.OperationDuration;
			}
		}

		/// <summary>
		/// Writes the specified writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		internal void Write(BinaryWriter writer)
		{
			// This is the record layout, and the reader depends on field order and types. Tag 1
			// starts the event fields. The 0 fills the slot where parameters would be, because
			// parameters are written at the end.
			writer.Write(1); // datatype
			writer.Write(this.eventID.ToString());
			// BinaryWriter.Write(string) throws ArgumentNullException on null, so these string
			// fields must be non-null.
			writer.Write(this.methodName);
			writer.Write(this.category);
			writer.Write(this.subCategory);
			writer.Write(this.stackTrace);
			writer.Write(0); // unused
			writer.Write(this.appDomainName);
			writer.Write(this.threadID);
			writer.Write(this.processName);
			writer.Write(this.userName);
			writer.Write(this.startTime.Ticks);
			writer.Write(this.callDepth);
			writer.Write(this.parentEventID.ToString());

			writer.Write(2); // begin durations datatype
			writer.Write(this.eventID.ToString());
			writer.Write(this.Duration);

			// The count excludes the empty-name total. With no named sub-operation, 0 is written.
			int namedCount = 0;

			if(this.durations != null)
			{
				foreach(DictionaryEntry de in this.durations)
				{
					if(((string) de.Key).Length > 0)
					{
						namedCount++;
					}
				}
			}

			if(namedCount == 0)
			{
				// no durations - write a 0 and skip
				writer.Write(0);
			}
			else
			{
				// For example, entries "", "db" and "io" give a count of 2, followed by the "db"
				// and "io" records.
				writer.Write(namedCount);

				foreach(DictionaryEntry de in this.durations)
				{
					string name = (string) de.Key;
					SubOperationData subOperation = (SubOperationData) de.Value;

					// since we don't support multi-level durations, skip main duration
					if(name.Length > 0)
					{
						writer.Write(name);
						writer.Write(subOperation.OperationCount);
						writer.Write(subOperation.OperationDuration);
					}
				}
			}

			if((this.parameters == null) || (this.parameters.Length == 0))
			{
				// no parameters - write a 0 and skip
				writer.Write(0);
				return;
			}

			// format the parameters data
			
			// format is <paramName>: <paramValue>NL
			// or <paramName>: <paramValue\nparamValue\rNL
			ArrayList paramList = new ArrayList();
			int index = 0;

			// the parameters are stored one after another
			while(index < this.parameters.Length)
			{
				// find the separator
				int newIndex = this.parameters.IndexOf(": ", index);

				if(newIndex == -1)
				{
					break;
				}

				string paramName = this.parameters.Substring(index, newIndex - index);
				index = newIndex + 2;

				// find the end of the line
				newIndex = this.parameters.IndexOf(Environment.NewLine, index);

				if(newIndex == -1)
				{
					// no end of line found
					break;
				}
				
				string paramValue = this.parameters.Substring(index, newIndex - index);
				index = newIndex + Environment.NewLine.Length;
				
				paramList.Add(paramName);
				paramList.Add(paramValue);
			}

			// The list holds name and value alternately, so the pair count is half its length.
			writer.Write(paramList.Count/2);

			for(int i=0; i<paramList.Count; i+=2)
			{
				string paramName = (string) paramList[i];
				string paramValue = (string) paramList[i+1];
				
				writer.Write(paramName);
				// Values store line breaks escaped as the literal text [\r] and [\n]. They are
				// turned back into real characters here.
				writer.Write(paramValue.Replace("[\\r]", "\r").Replace("[\\n]", "\n"));
			}
		}
	}
}
