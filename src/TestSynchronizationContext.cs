using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obtanix.Utility
{
	/// <summary>
	/// SynchronizationContext class that allows unit testing.
	/// </summary>
	public sealed class TestSynchronizationContext : SynchronizationContext
	{
		/// <summary>
		/// Struct holding on of work that can be done.
		/// </summary>
		private struct Work
		{
			/// <summary>
			/// Callback for the work.
			/// </summary>
			public SendOrPostCallback Callback;

			/// <summary>
			/// State information for the work.
			/// </summary>
			public Object State;
		}

		/// <summary>
		/// Captured when the context is created; only posts from this thread run queued work at
		/// once.
		/// </summary>
		readonly int _createThread = Thread.CurrentThread.ManagedThreadId;
		readonly Queue<Work> _workQueue = new Queue<Work>();

		/// <summary>
		/// Async (Queued) execution of a callback.
		/// </summary>
		/// <param name="d">The delegate to call.</param>
		/// <param name="state">The state to be passed to the delegate.</param>
		public override void Post(SendOrPostCallback d, Object state)
		{
			lock (_workQueue)
			{
				_workQueue.Enqueue(new Work() { Callback = d, State = state });
				// Wakes a thread waiting in DoAsyncWork for work to appear.
				Monitor.Pulse(_workQueue);

				// Do some work at this point if we are on create thread
				if (Thread.CurrentThread.ManagedThreadId == _createThread)
				{
					// The work runs inline while the lock is held, so callbacks posted from the
					// creating thread run before Post returns.
					DoAsyncWork(TimeSpan.Zero);
				}
			}
		}

		/// <summary>
		/// Sync(direct) execution of a callback.
		/// </summary>
		/// <param name="d">The delegate to call.</param>
		/// <param name="state">The state to be passed to the delegate.</param>
		public override void Send(SendOrPostCallback d, Object state)
		{
			d(state);
		}

		/// <summary>
		/// Performs async work on a queued basis. 
		/// </summary>
		/// <param name="maxWaitTime">Maximum amount of time to wait for the async callback.</param>
		public void DoAsyncWork(TimeSpan maxWaitTime)
		{
			lock (_workQueue)
			{
				// If queue empty wait for something to show up
				if (_workQueue.Count <= 0 && !Monitor.Wait(_workQueue, maxWaitTime))
				{
					throw new TimeoutException();
				}

				// Do all the queued work accounting the possiblity of the work 
				// done begetting new work (because of the event calls)
				do
				{
					Work work = _workQueue.Dequeue();
					this.Send(work.Callback, work.State);
				} while (_workQueue.Count > 0);
			}
		}
	}
}
