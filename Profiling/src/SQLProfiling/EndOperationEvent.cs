/*
 * Records the end of one SQL command, holding its Guid OperationID (a Guid, as StartOperationEvent
 * has), its Duration and its ErrorCondition text; [Serializable] means the private fields
 * themselves form the serialized shape.
 */
using System;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// A SQL command finished; an empty ErrorCondition means it succeeded.
	/// </summary>
	[Serializable]
	public class EndOperationEvent : SqlProfilerData
	{
		private Guid operationID;
		private double duration;
		private string errorCondition;

		/// <summary>
		/// Tags every instance as EndEvent through the base constructor, so this type and its tag
		/// always agree.
		/// </summary>
		public EndOperationEvent() : base(SqlProfilerDataType.EndEvent)
		{
		}

		public Guid OperationID
		{
			get { return this.operationID; }
			set { this.operationID = value; }
		}

		public double Duration
		{
			get { return this.duration; }
			set { this.duration = value; }
		}

		public string ErrorCondition
		{
			get { return this.errorCondition; }
			set { this.errorCondition = value; }
		}
	}
}
