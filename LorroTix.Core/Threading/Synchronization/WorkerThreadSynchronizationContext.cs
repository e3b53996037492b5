#region Using
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
#endregion

namespace LorroTix.Core.Threading.Synchronization
{
	/// <summary>
	/// A synchronization context whose posted and sent callbacks all run on one worker thread.
	/// </summary>
	public class WorkerThreadSynchronizationContext : SynchronizationContext, IDisposable
	{
		#region Variables

		private readonly WorkerThread m_workerThread;
		private bool m_isDisposed;

		#endregion

		#region Constructor

		public WorkerThreadSynchronizationContext()
		{
			m_workerThread = new WorkerThread(this);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The thread that runs the queued callbacks; it runs between its Start and Stop.
		/// </summary>
		public WorkerThread WorkerThread
		{
			get { return m_workerThread; }
		}

		#endregion

		#region Methods

		public override void Post(SendOrPostCallback d, object state)
		{
			m_workerThread.Enqueue(new SendOrPostCallbackItem(this, d, state, CallbackItemExecutionMode.Post));
		}

		/// <summary>
		/// Waits until the worker has run the callback and rethrows its exception; called on the
		/// worker thread itself, the callback runs at once.
		/// </summary>
		public override void Send(SendOrPostCallback d, object state)
		{
			if (m_workerThread.IsCurrentThread)
			{
				d(state);
				return;
			}

			var item = new SendOrPostCallbackItem(this, d, state, CallbackItemExecutionMode.Send);
			m_workerThread.Enqueue(item);
			item.ExecutionCompleteWaitHandle.WaitOne();

			if (item.ExecutedWithException)
			{
				ExceptionDispatchInfo.Capture(item.Exception).Throw();
			}
		}

		public override SynchronizationContext CreateCopy()
		{
			return this;
		}

		/// <summary>
		/// Called with each exception that a callback run on the worker thread did not handle.
		/// </summary>
		internal protected virtual void OnException(Exception exception)
		{
			Trace.TraceError("An unhandled exception occurred on the worker thread: {0}", exception);
		}

		public void Dispose()
		{
			if (m_isDisposed)
				return;

			m_workerThread.Dispose();
			m_isDisposed = true;
		}

		#endregion
	}
}
