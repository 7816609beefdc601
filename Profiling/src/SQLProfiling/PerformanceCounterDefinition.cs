using System;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// A performance counter over the SQL events a filter expression matches; a project keeps these
	/// as data.
	/// </summary>
	[Serializable]
	public class PerformanceCounterDefinition
	{
		private string name;
		private string filter;

		public PerformanceCounterDefinition(string name, string filter)
		{
			this.name = name;
			this.filter = filter;
		}

		public string Name { get { return this.name; } }
		public string Filter { get { return this.filter; } }
	}
}
