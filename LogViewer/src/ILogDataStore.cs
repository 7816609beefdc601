/*
 * Defines a disposable store of LogData that takes entries in batches, returns them by index or
 * range, maps a data hash back to an index, and raises DataInserted; its filters, sort type, sort
 * order and priority filter can be read and set.
 */
using System;
using System.Collections;

namespace Brareza.LogViewer
{
	public interface ILogDataStore : IDisposable
	{
		void Insert(ICollection data);
		LogData Retrieve(int index);
		LogData[] RetrieveRange(int index, int length);
		LogFilter[] Filters {get; set;}
		LogSortType SortType {get; set;}
		LogSortOrder SortOrder {get; set;}
		PriorityFilter PriorityFilter {get; set;}
		long Count {get;}
		int DataHashToIndex(string dataHash);
		void Clear();
		event DataInsertedEventHandler DataInserted;
	}

	public delegate void DataInsertedEventHandler(ILogDataStore sender, LogData data);
}
