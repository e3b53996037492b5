#region Using
using System;
using System.Threading;
using System.Diagnostics;
#endregion

namespace LorroTix.Core.Threading.Synchronization
{
	/// <summary>
	/// This class is using in queueing requests to message queue. For each queued request(callback),
	/// this object is created. If you reuse one object for different requests, than
	/// synchronization done by the completion wait handle will stop working as expected.
	/// SendOrPostCollbackItem is one requst in message queue.
	/// </summary>
	[DebuggerStepThrough]
	class SendOrPostCallbackItem
	{
		#region Variables

		private readonly WorkerThreadSynchronizationContext m_context;

		private readonly CallbackItemExecutionMode m_executionMode;
		private readonly SendOrPostCallback m_callback;
		private readonly Object m_state;
		/// <summary>
		/// Signalled only by Send, so a caller waiting on a posted item is never released.
		/// </summary>
		private readonly ManualResetEvent m_asyncWaitHandle = new ManualResetEvent(false);

		private Exception m_exception;
		#endregion

		#region Properties

		internal Exception Exception
		{
			get { return m_exception; }
		}

		internal bool ExecutedWithException
		{
			get { return m_exception != null; }
		}

		internal WaitHandle ExecutionCompleteWaitHandle
		{
			get { return m_asyncWaitHandle; }
		}

		internal CallbackItemExecutionMode ExecutionMode
		{
			get { return m_executionMode; }
		}

		#endregion

		#region Constructor

		internal SendOrPostCallbackItem(
			WorkerThreadSynchronizationContext context,
			SendOrPostCallback callback,
			Object state,
			CallbackItemExecutionMode mode)
		{
			m_context = context;

			m_callback = callback;
			m_state = state;
			m_executionMode = mode;
		}

		#endregion

		#region Methods

		/// <summary>
		/// This method executes callback directly in the thread from which this method is being called.
		/// </summary>
		internal void Execute()
		{
			// The callback runs under this item's context so that its own Post or Send calls go
			// back to the same worker; the previous context is restored even if the callback
			// throws.
			var original = SynchronizationContext.Current;

			try
			{
				SynchronizationContext.SetSynchronizationContext(m_context);

				if (m_executionMode == CallbackItemExecutionMode.Send)
					Send();
				else
					Post();
			}
			finally
			{
				//Restore previous synchronization context of the current thread.
				SynchronizationContext.SetSynchronizationContext(original);
			}
		}

		/// <summary>
		/// Executes synchronously. Called only from syncronous context(Send() method in WorkerThreadSynchronizationContext)
		/// </summary>
		private void Send()
		{
			try
			{
				m_callback.Invoke(m_state);
			}
			catch (Exception e) //Report only unhandled exceptions
			{
				// Stored before the wait handle is set, so a thread released by the handle can
				// read Exception and ExecutedWithException.
				m_exception = e;

				//Report the exception that occured in executed callback, so that it is not lost silently
				m_context.OnException(e);
			}
			finally
			{
				//Notify waiting thread that callback is completed.
				m_asyncWaitHandle.Set();
			}
		}

		/// <summary>
		/// Executes callback asynchronously. Called only from asynchronous context(Post() method in WorkerThreadSynchronizationContext)
		/// </summary>
		private void Post()
		{
			// Nothing waits on a posted item, so the exception goes only to the context and is not
			// stored.
			try
			{
				m_callback.Invoke(m_state);
			}
			catch (Exception e) //Report only unhandled exceptions
			{
				//Handle possible exceptions, otherwise it could bring down the queue receiving thread
				m_context.OnException(e);
			}
		}

		#endregion
	}
}
