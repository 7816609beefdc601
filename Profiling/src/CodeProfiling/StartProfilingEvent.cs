/*
 * Carries what is known when a profiled method call starts: its own id and its parent's id, the
 * method with its category and subcategory, and the stack trace. It also records where the call
 * ran (app domain, thread, user, process), when it started, its call depth and its parameters.
 * Every member is a plain field behind a get/set property, with no checks.
 */
using System;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// A method call began. ParentProfilerId is Guid.Empty for a top-level call.
	/// </summary>
	[Serializable]
	public class StartProfilingEvent : CodeProfilerData
	{
		/// <summary>
		/// Because the class is [Serializable], the runtime serializes these fields by name, so
		/// renaming or retyping a field changes the serialized form.
		/// </summary>
		private Guid profilerId;
		private Guid parentProfilerId;
		private string methodName;
		private string category;
		private string subcategory;
		private string stackTrace;
		private string appDomainName;
		private int threadID;
		private string userName;
		private string processName;
		private DateTime startDate;
		private int callDepth;
		private FunctionParameter[] functionParameters;

		public Guid ProfilerId
		{
			get { return this.profilerId; }
			set { this.profilerId = value; }
		}

		public Guid ParentProfilerId
		{
			get { return this.parentProfilerId; }
			set { this.parentProfilerId = value; }
		}

		public string MethodName
		{
			get { return this.methodName; }
			set { this.methodName = value; }
		}

		public string Category
		{
			get { return this.category; }
			set { this.category = value; }
		}

		public string Subcategory
		{
			get { return this.subcategory; }
			set { this.subcategory = value; }
		}

		public string StackTrace
		{
			get { return this.stackTrace; }
			set { this.stackTrace = value; }
		}

		public string AppDomainName
		{
			get { return this.appDomainName; }
			set { this.appDomainName = value; }
		}

		public int ThreadID
		{
			get { return this.threadID; }
			set { this.threadID = value; }
		}

		public string UserName
		{
			get { return this.userName; }
			set { this.userName = value; }
		}

		public string ProcessName
		{
			get { return this.processName; }
			set { this.processName = value; }
		}

		public DateTime StartDate
		{
			get { return this.startDate; }
			set { this.startDate = value; }
		}

		public int CallDepth
		{
			get { return this.callDepth; }
			set { this.callDepth = value; }
		}

		public FunctionParameter[] FunctionParameters
		{
			get { return this.functionParameters; }
			set { this.functionParameters = value; }
		}
	}
}
