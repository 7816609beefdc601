using System;
using System.Collections;

using System.Diagnostics;
using System.Threading;

using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;

namespace Brareza.Profiling.CodeProfiling.Filters
{
	[Serializable()]
	public class CategoryCodeFilter : CodeFilter
	{
		#region Members
		/// <summary>
		/// Shared by both buffers and only ever incremented, so every pushed id gets a newer,
		/// larger key and each SortedList stays ordered oldest first.
		/// </summary>
		private long sequenceNumber;

		private Hashtable blockedBuffer = new Hashtable();
		private SortedList blockedBufferSeq = new SortedList();

		private Hashtable allowedBuffer = new Hashtable();
		private SortedList allowedBufferSeq = new SortedList();

		/// <summary>
		/// This caps each buffer, so stop events that never arrive cannot grow it without limit.
		/// Requeue doubles the cap under heavy load.
		/// </summary>
		private volatile int maxQueueSize = 1000;

		/// <summary>
		/// Each instance applies its own tables, built from its AllowFilters/DisallowFilters.
		/// </summary>
		private Hashtable allowFilters = new Hashtable();
		private Hashtable disallowFilters = new Hashtable();
		#endregion




		#region Construction
		public CategoryCodeFilter(string[] allowFilters, string[] disallowFilters, bool filterImplicit, bool filterTopLevel, double durationFilter, bool captureTopLevel)
		{
			ApplyFilters(true, allowFilters);
			ApplyFilters(false, disallowFilters);
			this.filterImplicit = filterImplicit;
			this.filterTopLevel = filterTopLevel;
			this.durationFilter = durationFilter;
			this.captureTopLevel = captureTopLevel;
		}
		#endregion

		#region Properties
		public string[] AllowFilters
		{
			get{return allowFiltersStr;}
			set{ApplyFilters(true, value);}
		}
		public string[] DisallowFilters
		{
			get{return disallowFiltersStr;}
			set{ApplyFilters(false, value);}
		}
		public bool FilterImplicit
		{
			get{return filterImplicit;}
			set{filterImplicit = value;}
		}
		public bool FilterTopLevel
		{
			get{return filterTopLevel;}
			set{filterTopLevel = value;}
		}
		public double DurationFilter
		{
			get{return durationFilter;}
			set{durationFilter = value;}
		}
		public bool CaptureTopLevel
		{
			get{return captureTopLevel;}
			set{captureTopLevel = value;}
		}
		#endregion

		#region Methods
		private long GetNextSequenceNumber()
		{
			return Interlocked.Increment(ref sequenceNumber);
		}

		private void Requeue(Hashtable buffer, SortedList sequence, params Guid[] ids)
		{
			// Check for the high-load situation
			if(ids.Length > maxQueueSize)
			{
				// The cap grows when a single batch is bigger than it. Otherwise pushing the batch
				// would evict ids from that same batch.
				maxQueueSize *= 2;
			}

			lock(buffer.SyncRoot)
			{
				foreach(Guid id in ids)
				{
					// Only ids already in the buffer are re-pushed. This gives them a fresh
					// sequence number so they move to the newest end and are evicted last.
					if(RemoveID(buffer, sequence, id))
					{
						PushID(buffer, sequence, id);
					}
				}
			}
		}

		private void PushID(Hashtable buffer, SortedList sequence, Guid id)
		{
			lock(buffer.SyncRoot)
			{
				long seqNum = GetNextSequenceNumber();

				// Add an entry for the guid/seq
				buffer[id] = seqNum;
				// Add an entry for the seq/guid
				sequence[seqNum] = id;

				// Remove the id's that may have been leaked from this buffer
				if(sequence.Count > maxQueueSize)
				{
					// Removing the first item will remove the first id's that were put in - which are likely the oldest (not necessarily)
					try
					{
						// Index 0 holds the smallest sequence number, which is the least recently
						// pushed or requeued id. Dropping it keeps both collections the same size.
						Guid remIdOld = (Guid)sequence.GetByIndex(0);
						sequence.RemoveAt(0);
						buffer.Remove(remIdOld);
					}
					catch(Exception exc)
					{
						Trace.WriteLine(exc.ToString());
					}
				}
			}
		}

		private bool RemoveID(Hashtable buffer, SortedList sequence, Guid id)
		{
			bool removed = false;
			lock(buffer.SyncRoot)
			{
				// The Hashtable maps id to sequence number and the SortedList maps sequence number
				// to id. Both entries must be removed together or they drift apart.
				object seqObj = buffer[id];
				if(seqObj != null)
				{
					buffer.Remove(id);
					long seqNum = (long)seqObj;
					sequence.Remove(seqNum);
					removed = true;
				}
				else
				{
					removed = false;
				}
			}
			return removed;
		}

		/// <summary>
		/// Call to apply the given filters. The allow argument defines if they should replace the allow or disallow filters.
		/// The filters must be in the form of Category or Category\SubCategory.
		/// </summary>
		/// <param name="allow"></param>
		/// <param name="filters"></param>
		private void ApplyFilters(bool allow, string[] filters)
		{
			if(filters == null)
			{
				// A null list is treated as empty, so it clears that side's filters and no
				// AddFilter call happens.
				filters = new string[] {};
			}

			if(allow)
			{
				allowFilters.Clear();
				allowFiltersStr = filters;
			}
			else
			{
				disallowFilters.Clear();
				disallowFiltersStr = filters;
			}

			string category;
			string subCategory;
			int slashIndex;
			foreach(string filter in filters)
			{
				// Only the first backslash splits the text. For "A\B\C" this gives category "A"
				// and subcategory "B\C". With no backslash the whole category matches.
				slashIndex = filter.IndexOf('\\');
				if(slashIndex >= 0)
				{
					category = filter.Substring(0, slashIndex);
					subCategory = filter.Substring(slashIndex + 1);
				}
				else
				{
					category = filter;
					subCategory = null;
				}
				
				//Add the filter and overwrite if it was there before
				AddFilter(allow, category, subCategory);
			}
		}

		/// <summary>
		/// Checks to see if this category passes the filter
		/// </summary>
		/// <param name="category"></param>
		/// <param name="subCategory"></param>
		private bool PassesFilter(string category, string subCategory)
		{
			//Normalize nulls to string.Empty
			if(category == null) { category = string.Empty; }
			if(subCategory == null) { subCategory = string.Empty; }

			// Disallow first
			if(ContainsFilter(disallowFilters, category, subCategory))
			{
				return false;
			}
			// Allow second
			if(ContainsFilter(allowFilters, category, subCategory))
			{
				return true;
			}

			// An event matching neither list passes unless filterImplicit is set.
			return !filterImplicit;
		}

		/// <summary>
		/// Checks to see if this category passes the filter
		/// </summary>
		/// <param name="category"></param>
		/// <param name="subCategory"></param>
		/// <param name="isTopLevel"></param>
		private bool PassesFilter(string category, string subCategory, bool isTopLevel)
		{
			// Check for top level setting
			if(isTopLevel)
			{
				if(captureTopLevel)
				{
					return true;
				}
			}
			else
			{
				if(filterTopLevel)
				{
					return true;
				}
			}
			// Check other things
			return PassesFilter(category, subCategory);
		}

		private bool ContainsFilter(Hashtable target, string category, string subCategory)
		{
			Hashtable subFilters = (Hashtable)target[category];
			if(subFilters == null) { return false; }

			// An empty-string key is the whole-category marker added by AddFilter, so it matches
			// any subcategory, including a null one.
			return subFilters.Contains(string.Empty) || subFilters.Contains(subCategory);
		}

		private void AddFilter(bool allow, string category, string subCategory)
		{
			if(category == null)
			{
				throw new ArgumentNullException("category", "A category must be specified.");
			}
			Hashtable target = allow ? allowFilters : disallowFilters;

			Hashtable subFilters = (Hashtable)target[category];
			if(subFilters == null)
			{
				subFilters = Hashtable.Synchronized(new Hashtable());
				target[category] = subFilters;
			}
			if(subCategory == null)
			{
				// Add a blank entry for the entire category - when subCat is null, it matches everything in this cat (good for "allow" filters)
				subFilters[string.Empty] = string.Empty;
			}
			else
			{
				subFilters[subCategory] = subCategory;
			}
		}

		private void ClearFilters()
		{
			allowFilters.Clear();
			disallowFilters.Clear();
		}

		public void RemoveFilter(bool allow, string category, string subCategory)
		{
			if(category == null) { return; }
			Hashtable target = allow ? allowFilters : disallowFilters;

			Hashtable subFilters = (Hashtable)target[category];
			if(subFilters == null) { return; }

			if(subCategory == null)
			{
				// Remove a blank entry for the entire category - when subCat is null, it matches everything in this cat (good for "allow" filters)
				subFilters.Remove(string.Empty);
			}
			else
			{
				subFilters.Remove(subCategory);
			}
		}
		#endregion

		#region CodeFilter Members

		private string[] allowFiltersStr;
		private string[] disallowFiltersStr;
		private bool filterImplicit;
		private bool filterTopLevel;
		private double durationFilter;
		private bool captureTopLevel;

		protected override FilterMatch IsMatchStartEvent(StartProfilingEvent data)
		{
			bool passesFilter = false;
			// An event with no parent profiler is treated as top-level.
			bool isTopLevel = data.ParentProfilerId == Guid.Empty;

			if(filterTopLevel && !isTopLevel)
			{
				passesFilter = true;
			}
			else if(captureTopLevel && isTopLevel)
			{
				//StartProfilingEvent that is top-level and capture top-level
				passesFilter = true;
			}
			else
			{
				passesFilter = PassesFilter(data.Category, data.Subcategory, isTopLevel);
			}

			// Deny (block) the event
			if(passesFilter == false)
			{
				// The start is remembered so the matching stop event can be denied too. If the id
				// is evicted from the buffer first, its stop passes through.
				PushID(blockedBuffer, blockedBufferSeq, data.ProfilerId);
				return FilterMatch.Deny;
			}

			// Passthrough (allow) the event
			return FilterMatch.Passthrough;
		}

		protected override FilterMatch IsMatchStopEvent(StopProfilingEvent data)
		{
			// A stop event is denied only when its start was blocked. Removing the id also keeps
			// the buffer from holding finished ids.
			bool ignore = RemoveID(blockedBuffer, blockedBufferSeq, data.ProfilerId);
			if(ignore == false)
			{
				// This is a good event, send it downstream
				return FilterMatch.Passthrough;
			}

			return FilterMatch.Deny;
		}

		protected override FilterMatch IsMatchCombinedEvent(CombinedCodeProfilingEvent data)
		{
			if(filterTopLevel || captureTopLevel)
			{
				if(data.ParentEventID == Guid.Empty)
				{
					return FilterMatch.Passthrough;
				}
			}
			
			// A negative durationFilter turns off the minimum-duration check.
			if(durationFilter >= 0 && data.Duration < durationFilter)
			{
				return FilterMatch.Deny;
			}

			if(PassesFilter(data.Category, data.SubCategory) == false)
			{
				return FilterMatch.Deny;
			}

			// This is a good event, send it downstream
			return FilterMatch.Passthrough;
		}

		#endregion

	}
}
