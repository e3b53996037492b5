/*
 * Runs the computer's cloud sync on one dedicated worker thread, through a single shared instance
 * that is created lazily on first access. SyncTask installs the worker context on the calling
 * thread, builds a task scheduler bound to it, and queues the sync there. It then blocks until the
 * sync finishes and puts back the caller's previous context. Product updates skip the worker and
 * run on the caller's thread. Disposing the instance disposes the worker context.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorroTix.Core.Threading.Synchronization;
using LorroTix.CSE.Client.Cloud;

namespace LorroTix.CSE.Client
{
    /// <summary>
    /// Provides for typical LorroTix client actions, such as cloud sync
    /// </summary>
    public class LorroTixFacade : IDisposable
    {
        #region Static Fields

        /// <summary>
        /// Assigned once, under the lock in Instance, and never reassigned or cleared afterwards.
        /// </summary>
        private static LorroTixFacade s_instance;

        #endregion

        #region Instance Fields

        /// <summary>
        /// Owned by this instance. Every sync task is queued through it and it is released in
        /// Dispose.
        /// </summary>
        private readonly WorkerThreadSynchronizationContext m_syncContext;
        private bool m_isDisposed;

        #endregion

        #region Instance Properties

        /// <summary>
        /// Gets the one and only instance
        /// </summary>
        public static LorroTixFacade Instance
        {
            [DebuggerStepThrough] get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (s_instance == null)
                    lock (typeof(LorroTixFacade))
                        if (s_instance == null)
                            s_instance = new LorroTixFacade();

                return s_instance;
            }
        }

        public WorkerThreadSynchronizationContext SyncContext
        {
            get { return m_syncContext; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="LorroTixFacade"/>
        /// </summary>
        [DebuggerStepThrough]
        private LorroTixFacade()
        {
            // Ensure code is run by same thread all the time
            m_syncContext = new WorkerThreadSynchronizationContext();
        }

        /// <summary>
        /// Releases the resources used by this instance
        /// </summary>
        ~LorroTixFacade()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the resources used by this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs the actual work of releasing the resources used by this instance
        /// </summary>
        /// <param name="disposing">True, if this method is called from the
        /// <see cref="IDisposable.Dispose"/> method. False, if it is called from
        /// the finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path returns at once, so the context is released only by an explicit
            // Dispose. The flag makes a second Dispose call do nothing.
            if (m_isDisposed || !disposing)
                return;

            m_syncContext.Dispose();

            m_isDisposed = true;
        }

        #endregion

        #region Instance Methods (Execution)

        /// <summary>
        /// Synchronizes with cloud
        /// </summary>
        /// <param name="foreground">True, if we should wait until cloud manage our Computer's
        /// cloud-representative in the cloud, and if we should sync also Users</param>
        public void SyncTask(bool foreground)
        {
            // Temporarily push my own synchronization context, so all code gets
            // executed by my own thread!
            SynchronizationContext oldSyncContext = SynchronizationContext.Current;
            try
            {
                // This must come before the next line, because FromCurrentSynchronizationContext
                // reads whatever context is current at the moment of the call.
                SynchronizationContext.SetSynchronizationContext(m_syncContext);

                TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();

                // The foreground flag travels as the task's state object and is unboxed in
                // FullSyncTask. Wait rethrows any failure of the sync wrapped in an
                // AggregateException.
                Task syncTask = Task.Factory.StartNew(FullSyncTask, foreground,
                    CancellationToken.None,
                    TaskCreationOptions.None, scheduler);

                // Block until the task has completed
                syncTask.Wait();
            }
            finally
            {
                // Runs even when Wait throws, so the calling thread is never left with the worker
                // context installed.
                SynchronizationContext.SetSynchronizationContext(oldSyncContext);
            }
        }

        /// <summary>
        /// Runs on the worker thread because it is scheduled through m_syncContext.
        /// </summary>
        private void FullSyncTask(object arg)
        {
            bool foreground = (bool) arg;

            Computer.Instance.Sync(foreground);
        }

        #endregion

        /// <summary>
        /// Runs directly on the caller's thread without the worker context, passing false for both
        /// flags. The report writer may be null.
        /// </summary>
        public void UpdateProducts(TextWriter reportWriter = null)
        {
            Computer.Instance.UpdateProducts(false, false, reportWriter);
        }
    }
}
