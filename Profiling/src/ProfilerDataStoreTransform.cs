using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Data;
using Brareza.Diagnostics.Support;

namespace Brareza.Profiling
{
	/// <summary>
	///		Represents a transformation mechanism on a Profiling data store
	/// </summary>
	public abstract class ProfilerDataStoreTransform : IProfilerDataStore, IDisposable
	{
		/// <summary>
		///		Constructs ProfilerDataStoreTransform from IProfilerDataStore
		///	</summary>
		/// <param name="dataStore">Profiling data store</param>
		public ProfilerDataStoreTransform(IProfilerDataStore dataStore)
		{
			// The transform takes ownership of the store: Dispose disposes it too.
			this.dataStore = dataStore;

			// The thread has to exist before ApplyTransform is set, because setting it pulses the
			// monitor the thread waits on.
			CreateFilteringThread();
			// Setting it from false to true bumps the filter version and turns filtering on, so
			// the first pass filters every raw record.
			ApplyTransform = true;
		}

		/// <summary>
		///		Destructor for ProfilerDataStoreTransform
		///	</summary>
		~ProfilerDataStoreTransform()
		{
			Dispose();
		}

		#region Accessors
		/// <summary>
		///		Returns the Profiling data store for the transform
		///	</summary>
		public IProfilerDataStore DataStore
		{
			get { return dataStore; }
		}
		#endregion

		#region Index mapping
		private ArrayList forwardMapping = new ArrayList();
		private Hashtable reverseMapping = new Hashtable();

		/// <summary>
		///		Maps index of the transform into index of the data store
		///	</summary>
		///	<param name="index">Index in transform</param>
		///	<returns>Index in data store</returns>
		public int ForwardMap(int index)
		{
			// With the transform off, transform and store indexes are the same, so no lock is
			// taken.
			if (!applyTransformInternal)
			{
				// No mapping is needed
				return index;
			}
			else
			{
				lock (syncRoot)
				{
					// Bad index
					if (index < 0 || index >= forwardMapping.Count)
						return -1;

					// Return the index for the raw data
					return (int)forwardMapping[index];
				}
			}
		}

		/// <summary>
		///		Maps index of the data store into index of the transform
		///	</summary>
		///	<param name="index">Index in data store</param>
		///	<returns>Index in transform</returns>
		public int ReverseMap(int index)
		{
			// With the transform off, store and transform indexes are the same, so no lock is
			// taken.
			if (!applyTransformInternal)
			{
				// No mapping is needed
				return index;
			}
			else
			{
				object rawIndex;

				lock (syncRoot)
				{
					// See if we have index
					rawIndex = reverseMapping[index];

					// Index is not there
					if (rawIndex == null)
						return -1;

					// Return the index for the raw data
					return (int)rawIndex;
				}
			}
		}
		#endregion

		#region Filtering
		#region Accessors
		/// <summary>
		///		Returns the object which is used for synchronization purposes
		///	</summary>
		protected object SyncRoot 	{	get { return syncRoot; }	}
		#endregion

		#region Filtering thread
		/// <summary>
		///		Builds and starts new filtering thread
		///	</summary>
		private void CreateFilteringThread()
		{
			// Create filtering thread
			filteringThread = new Thread(new ThreadStart(FilterThreadRun));
			// A background thread does not keep the process alive at exit.
			filteringThread.IsBackground = true;
			filteringThread.Start();
		}

		/// <summary>
		///		Starts on-going synchronization of the index data
		///	</summary>
		protected void EnableFiltering()
		{
			lock (filterThreadSyncRoot)
			{
				// Set the required state of the thread
				isFiltered = true;

				// Wake it up
				Monitor.PulseAll(filterThreadSyncRoot);
			}
		}

		/// <summary>
		///		Stops on-going synchronization of the index data
		///	</summary>
		protected void DisableFiltering()
		{
			lock (filterThreadSyncRoot)
			{
				// Set the required state of the thread
				isFiltered = false;

				// Wake it up
				Monitor.PulseAll(filterThreadSyncRoot);
			}
		}

		/// <summary>
		///		Nofity the filtering thread that it needs to do some work
		///	</summary>
		protected void NotifyFilterThread()
		{
			// Wake filtering thread up
			lock (filterThreadSyncRoot)
			{
				Monitor.PulseAll(filterThreadSyncRoot);
			}
		}

		/// <summary>
		///		Notifies that the filter has changed
		///	</summary>
		protected virtual void NotifyFilterChanged()
		{
			// The internal flag comes from an overridable method, so a derived class can make the
			// effective state differ from ApplyTransform.
			ApplyTransformInternal = GetApplyTransformInternal();

			lock (filterThreadSyncRoot)
			{
				lock (syncRoot)
				{
					// Bump the filter version
					filterVersion++;
				}
			}
		}

		/// <summary>
		///		Main method of the filtering thread
		///	</summary>
		private void FilterThreadRun()
		{
			// The loop never exits. An exception clears the index and starts a full re-filter
			// after a one-second pause.
			while (true)
			{
				try
				{
					int count;
					int currentCount;
					int filterTop;
					int lastFilterVersion;
					int filterVersion;
					int rawCount;
			
					// Clear the index
					lock (syncRoot)
					{
						// The index is emptied each time filtering stops, so the transform count
						// is zero until it is turned on again.
						forwardMapping.Clear();
						reverseMapping.Clear();
						this.count = 0;
					}
			
					lock (filterThreadSyncRoot)
					{
						// Suspend until needed
						while (!isFiltered)
							Monitor.Wait(filterThreadSyncRoot);
					}
			
					filterTop = 0;
					count = 0;
					lastFilterVersion = -1;
			
					// Go while we are suppose to be filtering
					while (isFiltered)
					{
						// Enter sync
						lock (filterThreadSyncRoot)
						{
							// Wait for next signal or for timeout
							while (true)
							{
								// Get the data store filter version
								lock (syncRoot)
								{
									// The version is copied so that a change made during this pass
									// is seen on the next wait check.
									filterVersion = this.filterVersion;
									currentCount = (int)this.count;
								}
	
								// Get the number of elements in the data store
								rawCount = (int)dataStore.Count;
	
								// Check for a reason to stop; a Clear shows as a changed count, as
								// rows stored again after it may bring rawCount back to filterTop.
								if (filterTop != rawCount || lastFilterVersion != filterVersion || count != currentCount || !isFiltered)
									break;
	
								Monitor.Wait(filterThreadSyncRoot, 1000);
							}
						}
			
						// Get into the sync once again if we need to
						if (!isFiltered)
							break;
		
						// Make sure we are still in sync
						lock (syncRoot)
						{
							// count differs from the thread's own copy when Clear or another reset
							// ran after the last pass.
							currentCount = (int)this.count;
						}

						// Figure out offset and length
						int offset;
						int length;
						// A full reset is needed when the index was cleared, the filter changed,
						// or the store shrank below what has already been filtered.
						if (count != currentCount || lastFilterVersion != filterVersion || filterTop > rawCount)
						{
							// Bad sync, reset
							lock (syncRoot)
							{
								forwardMapping.Clear();
								reverseMapping.Clear();
								this.count = 0;
							}

							// Re-filter all of the data
							offset = 0;
							length = rawCount;
						}
						else
						{
							// Start filtering where we left of
							offset = filterTop;
							// Only raw records past the last filtered position are new. For
							// example, filterTop 1200 and rawCount 1750 gives length 550, which
							// the batch cap below cuts to 500.
							length = rawCount - filterTop;
						}
		
						// Cap the length (not all at once)
						length = Math.Min(length, BatchRetrieveSize);
		
						// Filter the range
						FilterRange(offset, length);
	
						// Do some optimization of the hashtable
						CompactReverseMap();
						
						// Update the last filter version to reflect last re-filter
						lastFilterVersion = filterVersion;
						this.filteredVersion = filterVersion;
						
						// Set the last seen diagnostic count to which we have just
						// filtered to
						filterTop = offset + length;
		
						// Update the count
						lock (syncRoot)
						{
							// The thread keeps its own copy so that a Clear made between passes
							// shows up as a mismatch on the next pass.
							count = (int)this.count;
						}
					}
				}
				catch (Exception exception)
				{
					Trace.WriteLine(exception.ToString());
					// The pause stops a failure that keeps recurring from spinning the thread.
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		///		Filter range of raw diagnostic data
		///	</summary>
		///	<param name="offset">Index of a first diagnostic data to be filtered</param>
		///	<param name="length">Number of diagnostic data to filter</param>
		protected virtual void FilterRange(int offset, int length)
		{
			// Filter them one at the time
			for (int rawIndex = offset; rawIndex < offset + length; rawIndex++)
			{
				// Get the data to be filtered, retrying a couple of the times
				// in the case of deadlocks
				ProfilerData data = null;
				// Only DataException is retried, up to DeadlockRetryCount attempts in total; the
				// last failure is rethrown to FilterThreadRun.
				for (int i = 0; i < DeadlockRetryCount; i++)
				{
					// Retrieve the data
					try
					{
						data = dataStore.Retrieve(rawIndex);
					}
					catch (DataException)
					{
						// If it's not the last iteration, retry, otherwise
						// rethrow
						if (i < DeadlockRetryCount - 1)
							continue;
						else
							throw;
					}

					break;
				}

				// The data store got empty this indicates that the user
				// called clear while this thread was filtering. Bail
				// out of the filtering
				if (data == null)
					return;

				// If this data should not be filtered
				if (!ApplyFilter(data))
				{
					// Add index to the mapping
					AddToMappings(rawIndex);
				}
			}
		}

		/// <summary>
		///		Add a pair to the forward and reverse mappings
		///	</summary>
		///	<param name="rawIndex">Diagnostic counter</param>
		protected void AddToMappings(int rawIndex)
		{
			lock (syncRoot)
			{
				// Add to the forward mapping, and to the reverse lookup
				forwardMapping.Add(rawIndex);
				// The reverse value is the position in forwardMapping. For example, raw records 3
				// and 7 kept give forward [3, 7] and reverse {3:0, 7:1}.
				reverseMapping[rawIndex] = (int)count;

				// Advance to the next index
				count++;
			}
		}

		/// <summary>
		///		Minimizes the size of the reverse map hashtable
		///	</summary>
		private void CompactReverseMap()
		{
			int currentCount;
			lock (syncRoot)
			{
				currentCount = reverseMapping.Count;
				
				// compactHighCount records the peak size. A rehash happens only after the map
				// drops below half of a peak above 100, for example from 300 down to 140.
				if (currentCount > compactHighCount)
				{
					// All growth on the hash table is ok
					compactHighCount = currentCount;
				}
				else if (compactHighCount > 100 &&
					currentCount < compactHighCount / 2)
				{
					// Make sure the size doesn't
					// increase again accidentally
					compactHighCount = -1;

					// Shrink the hashtable
					CollectionSupport.Rehash(reverseMapping);
				}
			}
		}

		/// <summary>
		///		Decides if the actual data should be filtered
		///	</summary>
		///	<param name="data">Data to determine wetter to be filtered</param>
		///	<returns>True if the actual data should be filtered, false otherwise</returns>
		protected abstract bool ApplyFilter(ProfilerData data);

		/// <summary>
		///		The filter version of the last filtering pass: it changes once the rows of a
		///		changed filter are in place, so that a view reads them again
		///	</summary>
		public int FilteredVersion
		{
			get { return filteredVersion; }
		}

		/// <summary>
		///		Gets or sets a value indicating whether the filter should be 
		///		applied to the data store or not
		///	</summary>
		public virtual bool ApplyTransform
		{
			get { return applyTransform; }
			set 
			{ 
				// Setting the same value again does not bump the filter version, so it causes no
				// full re-filter.
				if (applyTransform == value)
					return;

				applyTransform = value;

				// Notify that the filter has changed
				NotifyFilterChanged();
			}
		}

		/// <summary>
		///		Returns a value indicating whether the filter should be 
		///		applied to the data store or not
		///	</summary>
		///	<returns>True if the data should be filtered, false otherwise</returns>
		protected virtual bool GetApplyTransformInternal()
		{
			return applyTransform;
		}

		/// <summary>
		///		Gets or sets a value indicating whether the filter should be 
		///		applied to the data store or not
		///	</summary>
		protected bool ApplyTransformInternal 
		{
			get { return applyTransformInternal; }
			set 
			{
				// Update the flag
				applyTransformInternal = value;

				// Enable or disable filtering
				if (value)
					EnableFiltering();
				else
					DisableFiltering();
				// The thread is pulsed after the flag changes, so Count and Retrieve may switch to
				// filtered mode while the index is still empty or being built.
				return;
			}
		}
		#endregion
		#endregion

		#region IDiagnosticsDataStore Members
		/// <summary>
		///		Gets the number of elements in the data store
		///	</summary>
		///	<value>The number of elements in the data store</value>
		public virtual long Count 
		{	
			get 
			{ 
				// Return filtered or raw count
				if (applyTransformInternal)
				{
					lock (syncRoot)
					{
						// While filtering is still catching up, this can be lower than the final
						// filtered count.
						return count;
					}
				}
				else
				{
					return dataStore.Count;
				}
			}
		}

		/// <summary>
		///		Inserts a collection of <see cref="ProfilerData"/> instances into the data store
		///	</summary>
		/// <param name="data">Collection of <see cref="ProfilerData"/> instances to be inserted</param>
		///	<remarks>
		///		<para>
		///		The index of the newly inserted elements need not pertain to the order
		///		of the insertion of the elements into the collection
		///		</para>
		///	</remarks>
		public virtual void Insert(ICollection data)
		{
			// The pulse wakes the filter thread at once instead of waiting for its one-second
			// timeout.
			dataStore.Insert(data);

			// Tell the filtering thread to start doing some work with
			// the new data
			NotifyFilterThread();
		}

		/// <summary>
		///		Retrieves a <see cref="ProfilerData"/> instance by its index
		///	</summary>
		/// <param name="index">Index of a <see cref="ProfilerData"/> instance</param>
		///	<returns>
		///		<see cref="ProfilerData"/> instance as its non filtered parent, 
		///		or null if the index does not exist
		///	</returns>
		///	<remarks>
		///		<para>
		///		If ApplyTransform is true the index is matched againist the index of
		///		the filtered data only. If ApplyTransform is false, this property
		///		behaves as the same as DiagnosticsDataStore's Retrieve method.
		///		</para>
		///	</remarks>
		public virtual ProfilerData Retrieve(int index)
		{
			// If we are supposed to use the filter
			if (applyTransformInternal)
			{
				index = ForwardMap(index);
				// A transform index past the filtered count maps to -1, and Retrieve returns null.
				if (index < 0)
					return null;
			}

			// Retrieve the element
			return dataStore.Retrieve(index);
		}

		/// <summary>
		///		Retrieves range of <see cref="ProfilerData"/> instances by their index
		///	</summary>
		///	<param name="index">Index of a <see cref="ProfilerData"/> instance</param>
		///	<param name="length">Length of the data to be retrieved</param>
		///	<returns>
		///		Collection of <see cref="ProfilerData"/> instances, or an empty
		///		collection if non exists over the specified range
		///	</returns>
		public virtual ProfilerData[] RetrieveRange(int index, int length)
		{
			// If we are supposed to use the filter
			if (applyTransformInternal)
			{
				ArrayList result = new ArrayList();

				// Go through the data and retrieve the items
				for (int elementIndex = index; elementIndex < index + length; elementIndex++)
				{
					// Retrieve the element
					ProfilerData data = Retrieve(elementIndex);

					// If we got one
					if (data != null)
						result.Add(data);
				}

				// Indexes with no mapped record are skipped, so the array can be shorter than
				// length.
				return (ProfilerData[])result.ToArray(typeof(ProfilerData));
			}
			else
			{
				// Retrieve the range of data
				return dataStore.RetrieveRange(index, length);
			}
		}

		/// <summary>
		///		Clears all data in the data store
		///	</summary>
		public virtual void Clear()
		{
			lock (syncRoot)
			{
				// The index and the store are both cleared under one lock, so Count and ForwardMap
				// never see an index pointing into a cleared store.
				forwardMapping.Clear();
				reverseMapping.Clear();
				this.count = 0;
			
				// Clear the Profiler data store
				dataStore.Clear();
			}
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		///		Disposes and releases any resources held by the data store
		///	</summary>
		public virtual void Dispose()
		{
			// Stop filtering thread
			try	
			{ 
				// Abort can hit the thread while it holds syncRoot; Join waits at most 500 ms, and
				// failures are ignored so the store still gets disposed.
				filteringThread.Abort(); 
				filteringThread.Join(500);	
				filteringThread = null; 
			}
			catch {}

			// Dispose of the upstream data store
			try	{ dataStore.Dispose(); }
			catch {	}
		}
		#endregion
		
		#region Declarations
		// Maximum number of raw items filtered in one pass
		private const int BatchRetrieveSize = 500;

		// Number of attempts to retrieve data in the case of deadlocks
		private const int DeadlockRetryCount = 3;

		private IProfilerDataStore dataStore;

		// Filtering thread
		private Thread filteringThread;
		// Object for syncronization writes/reads
		private object syncRoot = new object();
		// Object for syncronization filter thread suspension/resumptions/awakening
		private object filterThreadSyncRoot = new object();

		// Indicates whether filtering is enabled
		private bool isFiltered = false;

		// Filter version
		private volatile int filterVersion = 0;

		// Filter version of the last finished pass
		private volatile int filteredVersion = 0;

		// Delayed transform flag
		private volatile bool applyTransform = false;

		// Internal transform flag
		private volatile bool applyTransformInternal = false;

		// Transformed count of profiled data (raw data may be larger)
		private long count = 0;

		// Cache for smarter compact reverse map
		private int compactHighCount = -1;
		#endregion
	}
}
