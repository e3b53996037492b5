#region Using
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
#endregion

namespace LorroTix.Core.Threading.Synchronization
{
	/// <summary>
	/// The thread of a <see cref="WorkerThreadSynchronizationContext"/>: it runs the queued
	/// callback items in order, and the callback of a registered wait handle each time that handle
	/// is signalled.
	/// </summary>
	public sealed class WorkerThread : IDisposable
	{
		#region Variables

		private readonly WorkerThreadSynchronizationContext m_context;
		private readonly Queue<SendOrPostCallbackItem> m_items = new Queue<SendOrPostCallbackItem>();
		private readonly List<Tuple<WaitHandle, SendOrPostCallback, object>> m_registrations = new List<Tuple<WaitHandle, SendOrPostCallback, object>>();
		private readonly AutoResetEvent m_itemQueuedEvent = new AutoResetEvent(false);
		private readonly ManualResetEvent m_stopEvent = new ManualResetEvent(false);
		private Thread m_thread;

		#endregion

		#region Constructor

		internal WorkerThread(WorkerThreadSynchronizationContext context)
		{
			m_context = context;
		}

		#endregion

		#region Properties

		internal bool IsCurrentThread
		{
			get { return m_thread == Thread.CurrentThread; }
		}

		#endregion

		#region Methods

		public void Start()
		{
			lock (m_registrations)
			{
				if (m_thread != null)
					return;

				m_stopEvent.Reset();
				m_thread = new Thread(Run) { IsBackground = true, Name = "Worker thread" };
				m_thread.Start();
			}
		}

		/// <summary>
		/// Stops the thread after the callback it is running, and waits for it to end.
		/// </summary>
		public void Stop()
		{
			Thread thread;
			lock (m_registrations)
			{
				thread = m_thread;
				m_thread = null;
			}

			if (thread == null)
				return;

			m_stopEvent.Set();
			if (thread != Thread.CurrentThread)
				thread.Join();
		}

		/// <summary>
		/// Runs <paramref name="callback"/> with <paramref name="state"/> on this thread each time
		/// <paramref name="waitHandle"/> is signalled.
		/// </summary>
		public void RegisterWaitHandle(WaitHandle waitHandle, SendOrPostCallback callback, object state)
		{
			lock (m_registrations)
			{
				m_registrations.Add(Tuple.Create(waitHandle, callback, state));
			}
			// Wakes the thread, so that it waits on the new handle too.
			m_itemQueuedEvent.Set();
		}

		internal void Enqueue(SendOrPostCallbackItem item)
		{
			lock (m_items)
			{
				m_items.Enqueue(item);
			}
			m_itemQueuedEvent.Set();
		}

		private void Run()
		{
			while (true)
			{
				List<Tuple<WaitHandle, SendOrPostCallback, object>> registrations;
				lock (m_registrations)
				{
					registrations = m_registrations.ToList();
				}

				var waitHandles = new WaitHandle[] { m_stopEvent, m_itemQueuedEvent }
					.Concat(registrations.Select(registration => registration.Item1)).ToArray();
				int signalled = WaitHandle.WaitAny(waitHandles);
				if (signalled == 0)
					return;

				if (signalled == 1)
				{
					SendOrPostCallbackItem item;
					while (!m_stopEvent.WaitOne(0) && (item = Dequeue()) != null)
						item.Execute();
				}
				else
				{
					var registration = registrations[signalled - 2];
					new SendOrPostCallbackItem(m_context, registration.Item2, registration.Item3, CallbackItemExecutionMode.Post).Execute();
				}
			}
		}

		private SendOrPostCallbackItem Dequeue()
		{
			lock (m_items)
			{
				return m_items.Count > 0 ? m_items.Dequeue() : null;
			}
		}

		public void Dispose()
		{
			Stop();
			m_itemQueuedEvent.Close();
			m_stopEvent.Close();
		}

		#endregion
	}
}
