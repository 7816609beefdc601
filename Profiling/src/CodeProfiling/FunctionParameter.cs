using System;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// A parameter of a profiled call, by name, with its value as text.
	/// </summary>
	[Serializable]
	public class FunctionParameter
	{
		private string name;
		private string value;

		public FunctionParameter(string name, string value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return this.name; }
		}

		public string Value
		{
			get { return this.value; }
		}
	}
}
