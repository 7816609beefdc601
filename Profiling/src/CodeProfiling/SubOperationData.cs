using System;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// The total duration and the number of the sub-operations of one name within a call.
	/// </summary>
	[Serializable]
	public class SubOperationData
	{
		private double operationDuration;
		private int operationCount;

		public double OperationDuration
		{
			get { return this.operationDuration; }
			set { this.operationDuration = value; }
		}

		public int OperationCount
		{
			get { return this.operationCount; }
			set { this.operationCount = value; }
		}
	}
}
