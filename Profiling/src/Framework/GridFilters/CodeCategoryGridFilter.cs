using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// Shows the code events for the specified category and sub-category.
	/// </summary>
	[GridFilterDetails("Category", "Show code events with the category '?Category?' and sub-category '?SubCategory?'.", GridFilterType.Code)]
	public class CodeCategoryGridFilter : GridFilter
	{
		private string category;
		private string subCategory;

		
		/// <summary>
		/// Initializes a new instance of the <see cref="CodeCategoryGridFilter"/> class.
		/// </summary>
		public CodeCategoryGridFilter()
		{
		}


		/// <summary>
		/// Gets the SQL that can be added to a WHERE clause.
		/// </summary>
		/// <param name="dataStoreType">The type of data store to get the SQL for.</param>
		/// <returns>The SQL.</returns>
		public override string GetSqlWhereClause(System.Type dataStoreType)
		{
			// Null and empty values are treated alike. Each empty option is left out of the
			// clause, and if both are empty the clause is empty, which means no filter.
			if((this.category == null) || (this.category.Length == 0))
			{
				if((this.subCategory == null) || (this.subCategory.Length == 0))
				{
					return string.Empty;
				}

				return "Trace.SubCategory='" + this.subCategory.Replace("'", "''") + "'";
			}
			else if((this.subCategory == null) || (this.subCategory.Length == 0))
			{
				return "Trace.Category='" + this.category.Replace("'", "''") + "'";
			}
			else
			{
                // Doubling single quotes keeps values such as "O'Brien" inside their SQL string
                // literal.
                return "Trace.Category='" + this.category.Replace("'", "''") + "' AND Trace.SubCategory='" + this.subCategory.Replace("'", "''") + "'";
			}
		}


		/// <summary>
		/// Gets or sets the event category.
		/// </summary>
		/// <value>The category.</value>
		[GridFilterOption("Category")]
		public string Category
		{
			get { return this.category; }
			set { this.category = value; }
		}


		/// <summary>
		/// Gets or sets the sub-category.
		/// </summary>
		/// <value>The sub-category.</value>
		[GridFilterOption("SubCategory")]
		public string SubCategory
		{
			get { return this.subCategory; }
			set { this.subCategory = value; }
		}


		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			switch(optionName)
			{
			case "Category":
				if((this.category == null) || (this.category.Length == 0))
				{
					return "(any)";
				}
				break;

			case "SubCategory":
				if((this.subCategory == null) || (this.subCategory.Length == 0))
				{
					return "(any)";
				}
				break;
			}

			return base.GetDescriptionOptionValue (options, optionName);
		}
	}
}
