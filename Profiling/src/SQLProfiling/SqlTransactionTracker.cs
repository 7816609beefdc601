using System;
using System.Collections;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// Tracks SQL transactions.
	/// </summary>
	public class SqlTransactionTracker
	{
		/// <summary>
		/// Client-side commit and rollback batches are matched by their length (exact or one
		/// longer) and their ending, so these constants must keep their exact characters, line
		/// breaks included.
		/// </summary>
		private const string CommitTransactionFormat = "\r\nif @@trancount = 1\r\nbegin \r\n\tcommit transaction\r\nend \r\n\r\nif @@trancount = 0  \r\nbegin \r\n\tset transaction isolation level read committed\r\n\tbegin tran\r\n\tcommit tran \r\nend \r\n\r\n";
		private const string RollbackTransactionFormat = "\r\nif @@trancount = 1\r\nbegin \r\n\trollback transaction [ADB498390C674af28A9DC5D8920EA6CA] \r\n\tcommit tran\r\nend\r\n\r\nif @@trancount = 0  \r\nbegin \r\n\tset transaction isolation level read committed\r\n\tbegin tran\r\n\tcommit tran \r\nend \r\n";

		/// <summary>
		/// Counts the open transactions across all process/thread stacks, and changes only under
		/// the table's SyncRoot lock.
		/// </summary>
		private int activeTransactionsCount = 0;
		/// <summary>
		/// Maps a TransactionKey (process and thread) to a Stack of TransactionValue, the innermost
		/// open transaction on top. A key is removed once its stack is empty, so a stored stack is
		/// never empty.
		/// </summary>
		private Hashtable activeTransactions = new Hashtable();

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlTransactionTracker"/> class.
		/// </summary>
		public SqlTransactionTracker()
		{
		}


		/// <summary>
		/// Resets all data
		/// </summary>
		public virtual void Reset()
		{
			// Counter and table are cleared under one lock, so a reader never sees a count that
			// disagrees with the stacks.
			lock(activeTransactions.SyncRoot)
			{
				// reset counter
				activeTransactionsCount = 0;
				
				// clear table
				activeTransactions.Clear();
			}
		}


		/// <summary>
		/// Tracks the transactions.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>The transaction id.</returns>
		public virtual string TrackTransactions(CombinedSqlProfilingEvent data)
		{
			string rawQuery = data.RawCommandText;
			bool isError = data.IsError;

			string transactionID;
			// A statement that failed never opens or closes a transaction. It is only attached to
			// whatever transaction is open for its process and thread.
			if(!isError)
			{
				switch(GetQueryType(rawQuery))
				{
				case QueryType.Begin:
					transactionID = TrackBeginTransaction(data);
					break;
				case QueryType.Commit:
					transactionID = TrackCommitTransaction(data);
					break;
				case QueryType.Rollback:
					transactionID = TrackRollbackTransaction(data);
					break;
				case QueryType.Query:
				default:
					transactionID = TrackTransactionQuery(data);
					break;
				}
			}
			else
			{
				transactionID = TrackTransactionQuery(data);
			}

			// The result is also stored on the event. It is null when no transaction is open for
			// that process and thread, or when a commit or rollback has nothing to close.
			data.TransactionID = transactionID;
			return transactionID;
		}

		/// <summary>
		/// Gets the active transactions.
		/// </summary>
		public int ActiveTransactions
		{
			get 
			{ 
				lock(activeTransactions.SyncRoot)
				{
					return activeTransactionsCount;
				}
			}
		}


		/// <summary>
		/// Tracks the start of a new transaction
		/// </summary>
		/// <param name="data">The start transaction data.</param>
		/// <returns>The <see cref="SqlTransactionTracker.TransactionValue.TransactionID"/> of the new transaction</returns>
		private string TrackBeginTransaction(CombinedSqlProfilingEvent data)
		{
			// The id is created before the lock is taken so the lock is held only for the table
			// update.
			string transactionID = Guid.NewGuid().ToString();

			// Keys are compared by the string "process/thread", so for example ("app", 12) gives
			// "app/12". A null process name gives "/12".
			TransactionKey key = new TransactionKey(data.ProcessName, data.ThreadID);
			TransactionValue transaction = new TransactionValue(transactionID);

			lock(activeTransactions.SyncRoot)
			{
				// get the stack
				Stack currentTransactions = (Stack)activeTransactions[key];
				
				// if we have never seen this process/thread id before, we need to add a stack
				if(currentTransactions == null)
				{
					currentTransactions = new Stack();
					activeTransactions[key] = currentTransactions;
				}
				
				// push the stack
				currentTransactions.Push(transaction);
				activeTransactionsCount++;
			}

			// return the new transaction id
			return transactionID;
		}


		/// <summary>
		/// Tracks a COMMIT TRANSACTION.
		/// </summary>
		/// <param name="data">The commit data.</param>
		/// <returns>The transcation id that the commit belongs to.</returns>
		private string TrackCommitTransaction(CombinedSqlProfilingEvent data)
		{
			TransactionKey key = new TransactionKey(data.ProcessName, data.ThreadID);
			
			lock(activeTransactions.SyncRoot)
			{
				// get the stack
				Stack currentTransactions = (Stack)activeTransactions[key];
				
				if(currentTransactions != null)
				{
					// Pop never runs on an empty stack, because empty stacks are removed from the
					// table right away.
					TransactionValue transaction =(TransactionValue)currentTransactions.Pop();

					// if we just removed the first entry, remove the stack from the table
					if(currentTransactions.Count == 0)
					{
						activeTransactions.Remove(key);
					}
					
					// Lowered only when a transaction was really popped. An unmatched commit
					// leaves the count unchanged.
					activeTransactionsCount--;
					return transaction.TransactionID;
				}
				
				return null;
			}
		}


		/// <summary>
		/// Tracks a ROLLBACK TRANSACTION.
		/// </summary>
		/// <param name="data">The rollback data.</param>
		/// <returns>The transcation id that the rollback belongs to.</returns>
		private string TrackRollbackTransaction(CombinedSqlProfilingEvent data)
		{
			TransactionKey key = new TransactionKey(data.ProcessName, data.ThreadID);
			
			lock(activeTransactions.SyncRoot)
			{
				// get the stack
				Stack currentTransactions = (Stack)activeTransactions[key];
				
				if(currentTransactions != null)
				{
					// Does the same as a commit. A rollback closes only the innermost transaction
					// for that process and thread.
					TransactionValue transaction = (TransactionValue)currentTransactions.Pop();
					
					// if we just removed the first entry, remove the stack from the table
					if(currentTransactions.Count == 0)
					{
						activeTransactions.Remove(key);
					}
					
					activeTransactionsCount--;
					return transaction.TransactionID;
				}
				
				return null;
			}
		}


		/// <summary>
		/// Tracks a query within a transaction.
		/// </summary>
		/// <param name="data">The data for the query.</param>
		/// <returns>The transcation id that the query belongs to.</returns>
		private string TrackTransactionQuery(CombinedSqlProfilingEvent data)
		{
			TransactionKey key = new TransactionKey(data.ProcessName, data.ThreadID);
			
			lock(activeTransactions.SyncRoot)
			{
				// get the stack
				Stack currentTransactions = (Stack)activeTransactions[key];
				
				if(currentTransactions != null)
				{
					// A query goes to the innermost open transaction only. Outer transactions on
					// the same stack don't get it.
					TransactionValue transaction = (TransactionValue)currentTransactions.Peek();
					// This list keeps a reference to every event until its transaction is popped
					// or Reset is called.
					transaction.Queries.Add(data);

					return transaction.TransactionID;
				}
				
				return null;
			}
		}


		/// <summary>
		/// Gets the type of the query.
		/// </summary>
		/// <param name="rawQuery">The raw query.</param>
		/// <returns>The type of query.</returns>
		private QueryType GetQueryType(string rawQuery)
		{
			// BEGIN TRAN (FNX in DB-Library default)
			//  if @@trancount = 0
			// begin
			//	 SET TRANSACTION ISOLATION LEVEL READ COMMITTED
			//		BEGIN TRAN
			// end		
			// SELECT @@TRANCOUNT
			if((rawQuery.Length == 155) || (rawQuery.Length == 157) || (rawQuery.Length == 158) || (rawQuery.Length == 159))
			{
				// The Begin check runs only when the length matches one of these values. A begin
				// batch whose length is not listed is treated as an ordinary query.
				if(rawQuery.StartsWith(" SET TRANSACTION ISOLATION LEVEL") && rawQuery.EndsWith("SELECT @@TRANCOUNT"))
				{
					return QueryType.Begin;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// use default transaction isolation
			// BEGIN TRAN
			if((rawQuery.Length == 59) || (rawQuery.Length == 57) || (rawQuery.Length == 58) || (rawQuery.Length == 55))
			{
				// Unlike the batch above, this prefix has no leading space.
				if(rawQuery.StartsWith("SET TRANSACTION ISOLATION LEVEL") && rawQuery.EndsWith("BEGIN TRAN"))
				{
					return QueryType.Begin;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// BEGIN TRANSACTION
			if((rawQuery.Length == 17) || (rawQuery.Length == 10))
			{
				// Lengths 10 and 17 are "BEGIN TRAN" and "BEGIN TRANSACTION". The StartsWith check
				// is case-sensitive, so lower-case forms count as queries.
				if(rawQuery.StartsWith("BEGIN TRAN"))
				{
					return QueryType.Begin;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// COMMIT TRANSACTION
			if((rawQuery.Length == 18) || (rawQuery.Length == 11))
			{
				if(rawQuery.StartsWith("COMMIT TRAN"))
				{
					return QueryType.Commit;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// IF @@TRANCOUNT > 0 COMMIT TRAN
			if((rawQuery.Length == 30) || (rawQuery.Length == 37))
			{
				// Lengths 30 and 37 are this text with TRAN or TRANSACTION at the end.
				if(rawQuery.StartsWith("IF @@TRANCOUNT > 0 COMMIT TRAN"))
				{
					return QueryType.Commit;
				}
				else
				{
					return QueryType.Query;
				}
			}
			
			// ROLLBACK TRANSACTION
			if((rawQuery.Length == 20) || (rawQuery.Length == 13))
			{
				if(rawQuery.StartsWith("ROLLBACK TRAN"))
				{
					return QueryType.Rollback;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// IF @@TRANCOUNT > 0 ROLLBACK TRAN
			if((rawQuery.Length == 32) || (rawQuery.Length == 39))
			{
				if(rawQuery.StartsWith("IF @@TRANCOUNT > 0 ROLLBACK TRAN"))
				{
					return QueryType.Rollback;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// Client side committing of a transaction
			if((rawQuery.Length == CommitTransactionFormat.Length) || (rawQuery.Length == CommitTransactionFormat.Length + 1))
			{
				// The ending must match the last line of CommitTransactionFormat exactly,
				// including the trailing space and the blank line.
				if(rawQuery.EndsWith("\tcommit tran \r\nend \r\n\r\n"))
				{
					return QueryType.Commit;
				}
				else
				{
					return QueryType.Query;
				}
			}

			// Client side rollback of a transaction
			if((rawQuery.Length == RollbackTransactionFormat.Length) || (rawQuery.Length == RollbackTransactionFormat.Length + 1))
			{
				// Lengths are checked in order, so if this length equals one already tested above,
				// the earlier branch decides and this one is never reached.
				if(rawQuery.EndsWith("\tcommit tran \r\nend \r\n"))
				{
					return QueryType.Rollback;
				}
				else
				{
					return QueryType.Query;
				}
			}

			return QueryType.Query;
		}


		/// <summary>
		/// The kind of query.
		/// </summary>
		private enum QueryType
		{
			Query,
			Begin,
			Commit,
			Rollback
		}


		/// <summary>
		/// The transaction key.
		/// </summary>
		private class TransactionKey
		{
			private string process;
			private int threadID;
			private string keyString;

			/// <summary>
			/// Initializes a new instance of the <see cref="TransactionKey"/> class.
			/// </summary>
			/// <param name="process">The process name.</param>
			/// <param name="threadID">The thread id.</param>
			public TransactionKey(string process, int threadID)
			{
				this.process = process;
				this.threadID = threadID;
				this.keyString = process + "/" + threadID;
			}


			/// <summary>
			/// Hash and equality both use keyString only, which keeps them consistent as Hashtable
			/// keys.
			/// </summary>
			public override int GetHashCode()
			{
				return keyString.GetHashCode();
			}


			public override bool Equals(object obj)
			{
				if(object.ReferenceEquals(this, obj))
				{
					return true;
				}

				TransactionKey key = obj as TransactionKey;

				if(key == null)
				{
					return false;
				}
				
				return (key.keyString == this.keyString);
			}
		}

		/// <summary>
		/// The transaction value.
		/// </summary>
		private class TransactionValue
		{
			private string transactionID;
			private IList queries = new ArrayList();


			/// <summary>
			/// Initializes a new instance of the <see cref="TransactionValue"/> class.
			/// </summary>
			/// <param name="transactionID">The transaction ID</param>
			public TransactionValue(string transactionID)
			{
				this.transactionID = transactionID;
			}

		
			/// <summary>
			/// Gets the transaction ID.
			/// </summary>
			public string TransactionID
			{
				get { return this.transactionID; }
			}


			/// <summary>
			/// Gets the queries that have been made within this transaction.
			/// </summary>
			public IList Queries
			{
				get { return this.queries; }
			}
		}
	}
}
