using System;
using System.Collections.Generic;
using System.Threading;

namespace XTRemote.Collections
{
	/// <summary>
	/// T must be a reference type because a null item is the stop marker.
	/// </summary>
	public abstract class ProducerConsumerQueue<T> : IDisposable where T: class
	{
		protected readonly object lockObj = new object();
		protected readonly EventWaitHandle waitHandle = new AutoResetEvent(false);
		protected readonly Queue<T> queue = new Queue<T>();
		private readonly object awaiterLock = new object();
		protected ProducerConsumerQueue()
		{
			// One pool thread consumes for the queue's whole lifetime, so OnDequeue runs one item
			// at a time in enqueue order.
			ThreadPool.QueueUserWorkItem(Work, null);
		}
		public virtual void Enqueue(T item)
		{
			lock (lockObj)
				queue.Enqueue(item);
			waitHandle.Set();
		}
		protected abstract void OnDequeue(T item);
		public virtual void Dispose()
		{
			lock (awaiterLock)
			{
				// The null item makes Work stop after the items queued before it have been
				// processed.
				Enqueue(default);
				if (awaiter != null)
					awaiter.WaitOne();
			}
			if (awaiter != null)
			{
				awaiter.Dispose();
				awaiter = null;
			}
			if (waitHandle != null)
			{
				waitHandle.Set();
				waitHandle.Dispose();
			}
		}
		private void Work(object state)
		{
			try
			{
				T item;
				while (true)
				{
					item = default;
					lock (lockObj)
					{
						// With an empty queue the worker waits on the auto-reset event that
						// Enqueue sets.
						if (queue.Count > 0)
						{
							item = queue.Dequeue();
							if (item == null)
								return;
						}
					}
					if (item != null)
						OnDequeue(item);
					else
						waitHandle.WaitOne();
				}
			}
			finally
			{
				// Signals Dispose even if OnDequeue threw. No lock here: Dispose holds awaiterLock
				// while it waits for this signal.
				awaiter?.Signal();
			}
		}
		private WaitSimulation awaiter = new WaitSimulation();
	}
}
