using System;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// A performance counter over the code events of one category and subcategory; a project keeps
	/// these as data.
	/// </summary>
	[Serializable]
	public class PerformanceCounterDefinition
	{
		private string name;
		private string category;
		private string subCategory;

		public PerformanceCounterDefinition(string name, string category, string subCategory)
		{
			this.name = name;
			this.category = category;
			this.subCategory = subCategory;
		}

		public string Name { get { return this.name; } }
		public string Category { get { return this.category; } }
		public string SubCategory { get { return this.subCategory; } }
	}
}
