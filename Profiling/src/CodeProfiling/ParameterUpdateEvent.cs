using System;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// New parameter values for a call that is still running.
	/// </summary>
	[Serializable]
	public class ParameterUpdateEvent : CodeProfilerData
	{
		private Guid profilerID;
		private FunctionParameter[] functionParameters;

		public Guid ProfilerID
		{
			get { return this.profilerID; }
			set { this.profilerID = value; }
		}

		public FunctionParameter[] FunctionParameters
		{
			get { return this.functionParameters; }
			set { this.functionParameters = value; }
		}
	}
}
