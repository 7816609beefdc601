using System;
using System.Collections;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// A method call ended: its duration, the durations of its named sub-operations
	/// (name to SubOperationData) and the parameters as they were at the end.
	/// </summary>
	[Serializable]
	public class StopProfilingEvent : CodeProfilerData
	{
		private Guid profilerId;
		private double duration;
		private IDictionary subOperationDurations = new Hashtable();
		private FunctionParameter[] functionParameters;

		public Guid ProfilerId
		{
			get { return this.profilerId; }
			set { this.profilerId = value; }
		}

		public double Duration
		{
			get { return this.duration; }
			set { this.duration = value; }
		}

		public IDictionary SubOperationDurations
		{
			get { return this.subOperationDurations; }
			set { this.subOperationDurations = value; }
		}

		public FunctionParameter[] FunctionParameters
		{
			get { return this.functionParameters; }
			set { this.functionParameters = value; }
		}
	}
}
