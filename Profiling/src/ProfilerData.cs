using System;

namespace Brareza.Profiling
{
	/// <summary>
	/// Base of every profiling event: code, SQL and group-communication events.
	/// </summary>
	[Serializable]
	public abstract class ProfilerData
	{
		/// <summary>
		/// The kinds of unit shown in the trees; the values are the tree image indexes.
		/// </summary>
		public enum UnitType
		{
			Code,
			Sql,
			Parameter,
			ParameterMultiline
		}

		/// <summary>
		/// True when any text of the event holds the substring; events without text hold none.
		/// </summary>
		public virtual bool ContainsSubstring(string substring)
		{
			return false;
		}
	}
}
