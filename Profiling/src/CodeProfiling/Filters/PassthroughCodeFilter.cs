/*
 * Records the category and subcategory of each start event and combined code event it sees, and
 * never filters anything out. Both event kinds, and any other data, give Passthrough. Categories
 * live in one hashtable that maps a name to a list of distinct subcategories, and every access
 * locks the table's SyncRoot. AddCategory can also seed the table from "category\subcategory"
 * strings, and DumpCategories flattens it back into that form. The GetCategories overloads return
 * copies, so callers can enumerate them without holding the lock.
 */
using System;
using System.Collections;
using System.ComponentModel;

using Brareza.Profiling;

using Brareza.Profiling.CodeProfiling.Filters;

namespace Brareza.Profiling.CodeProfiling.Filters
{
	public class PassthroughCodeFilter: IFilter
	{
		/// <summary>
		/// Maps each category name to an ArrayList of distinct, non-empty subcategories. An empty
		/// list means the category was only seen on its own.
		/// </summary>
		private Hashtable categories = new Hashtable();

		public PassthroughCodeFilter()
		{
		}

		public virtual FilterMatch IsMatch(ProfilerData data)
		{
			string category;
			string subCategory;

			StartProfilingEvent startEvent = data as StartProfilingEvent;
			if(startEvent != null)
			{
				category = startEvent.Category;
				subCategory = startEvent.Subcategory;
			}
			else
			{
				CombinedCodeProfilingEvent codeEvent = data as CombinedCodeProfilingEvent;
				if(codeEvent != null)
				{
					category = codeEvent.Category;
					subCategory = codeEvent.SubCategory;
				}
				else
				{
					return FilterMatch.Passthrough;
				}
			}

			// The category is recorded, but the result is still Passthrough, so this filter only
			// collects names.
			this.AddCategory(category, subCategory);

			return FilterMatch.Passthrough;
		}

		public virtual string[] DumpCategories()
		{
			// Used as a set: keys and values are the same string, so duplicates collapse. The
			// output order follows hashtable enumeration, not insertion order.
			Hashtable flatCategories = new Hashtable();

			lock(this.categories.SyncRoot)
			{
				foreach(DictionaryEntry entry in this.categories)
				{
					string category = (string)entry.Key;
					IList subCategories = (IList)entry.Value;

					// A category with no subcategories is emitted as its bare name. For example,
					// "A" with ["x"] and "B" with [] give "A\x" and "B".
					if(subCategories == null || subCategories.Count == 0)
					{
						flatCategories[category] = category;
						continue;
					}

					foreach(string subCategory in subCategories)
					{
						if(subCategory.Length > 0)
						{
							string pair = category + "\\" + subCategory;
							flatCategories[pair] = pair;
						}
						else
						{
							flatCategories[category] = category;
						}
					}
				}
			}

			ArrayList list = new ArrayList(flatCategories.Keys);
			return (string[])list.ToArray(typeof(string));
		}

		public virtual void AddCategory(string categoryPair)
		{
			string category;
			string subCategory;
			// The string is split at the first backslash only. "A\b\c" gives category "A" and
			// subcategory "b\c", and a string with no backslash gives a null subcategory.
			int index = categoryPair.IndexOf('\\');
			if(index >= 0)
			{
				category = categoryPair.Substring(0, index);
				subCategory = categoryPair.Substring(index + 1);
			}
			else
			{
				category = categoryPair;
				subCategory = null;
			}

			this.AddCategory(category, subCategory);
		}

		public virtual void AddCategory(string category, string subCategory)
		{
			// Null or empty categories are ignored. A valid category with a null or empty
			// subcategory still gets an empty list, so it shows up in GetCategories.
			if(category == null || category.Length == 0) return;

			lock(this.categories.SyncRoot)
			{
				IList subCategories = (IList)this.categories[category];
				if(subCategories == null)
				{
					subCategories = new ArrayList();
					this.categories[category] = subCategories;
				}

				if(subCategory != null && subCategory.Length > 0 && !subCategories.Contains(subCategory))
				{
					subCategories.Add(subCategory);
				}
			}
		}

		public System.Collections.ICollection GetCategories()
		{
			ArrayList categories = new ArrayList();
			lock(this.categories.SyncRoot)
			{
				categories.AddRange(this.categories.Keys);
			}

			return categories;
		}

		/// <summary>
		/// An unknown category yields an empty collection, not null.
		/// </summary>
		public System.Collections.ICollection GetCategories(string category)
		{
			ArrayList subCategories = new ArrayList();
			lock(this.categories.SyncRoot)
			{
				IList subCategoriesList = (IList)this.categories[category];
				if(subCategoriesList != null)
				{
					subCategories.AddRange(subCategoriesList);
				}
			}

			return subCategories;
		}
	}
}
