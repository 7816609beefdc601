/*
 * Keeps a list of grid filters and turns both list changes and per-filter changes into one
 * CollectionChanged event. Add subscribes to each filter's EnabledChanged and StateChanged; Remove
 * and Clear unsubscribe, so a filter no longer held stops raising the event. List changes run
 * under a lock on the collection, and the event is raised after the lock is released.
 */
using System;
using System.Collections;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// The grid filters of one transform. Adding, removing and clearing raise CollectionChanged, and
	/// so do the Enabled and state changes of each filter held.
	/// </summary>
	public class GridFilterCollection : IEnumerable
	{
		private ArrayList filters = new ArrayList();

		public event GridFilterCollectionChangedEventHandler CollectionChanged;

		public void Add(GridFilter filter)
		{
			lock (this)
			{
				filters.Add(filter);
				// There is no duplicate check: adding the same filter twice subscribes twice, so
				// each of its changes raises CollectionChanged twice until it has been removed as
				// often.
				filter.EnabledChanged += new EventHandler(FilterEnabledChanged);
				filter.StateChanged += new EventHandler(FilterStateChanged);
			}
			OnCollectionChanged(GridFilterCollectionChangeType.ItemAdded);
		}

		public void Remove(GridFilter filter)
		{
			lock (this)
			{
				// Removing a filter that is not held raises no event.
				if (!filters.Contains(filter))
					return;

				filters.Remove(filter);
				Unhook(filter);
			}
			OnCollectionChanged(GridFilterCollectionChangeType.ItemRemoved);
		}

		public void Clear()
		{
			lock (this)
			{
				foreach (GridFilter filter in filters)
					Unhook(filter);
				filters.Clear();
			}
			// One ItemRemoved event covers the whole clear, and it is raised even when the list
			// was already empty.
			OnCollectionChanged(GridFilterCollectionChangeType.ItemRemoved);
		}

		public IEnumerator GetEnumerator()
		{
			// This is the list's own enumerator, taken without the lock; an Add, Remove or Clear
			// during a foreach makes the next MoveNext throw InvalidOperationException.
			return filters.GetEnumerator();
		}

		private void Unhook(GridFilter filter)
		{
			filter.EnabledChanged -= new EventHandler(FilterEnabledChanged);
			filter.StateChanged -= new EventHandler(FilterStateChanged);
		}

		private void FilterEnabledChanged(object sender, EventArgs e)
		{
			OnCollectionChanged(((GridFilter)sender).Enabled ? GridFilterCollectionChangeType.ItemEnabled : GridFilterCollectionChangeType.ItemDisabled);
		}

		private void FilterStateChanged(object sender, EventArgs e)
		{
			OnCollectionChanged(GridFilterCollectionChangeType.ItemStateChanged);
		}

		protected virtual void OnCollectionChanged(GridFilterCollectionChangeType type)
		{
			// The handler is copied first, so one removed on another thread between the test and
			// the call cannot turn it null.
			GridFilterCollectionChangedEventHandler handler = CollectionChanged;
			if (handler != null)
				handler(this, new GridFilterCollectionChangedEventArgs(type));
		}
	}

	/// <summary>
	/// Why a GridFilterCollection changed.
	/// </summary>
	public class GridFilterCollectionChangedEventArgs : EventArgs
	{
		private GridFilterCollectionChangeType type;

		public GridFilterCollectionChangedEventArgs(GridFilterCollectionChangeType type)
		{
			this.type = type;
		}

		public GridFilterCollectionChangeType Type
		{
			get { return this.type; }
		}
	}
}
