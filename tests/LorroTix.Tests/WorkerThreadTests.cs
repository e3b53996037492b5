/*
 * Checks the worker-thread synchronization context. Send runs work on the worker thread and waits
 * for it, Post runs it there later, a registered wait handle runs its callback there with the
 * given state, and an exception thrown inside Send reaches the caller. Each step waits at most 5
 * seconds on an event.
 */
using System;
using System.Threading;
using LorroTix.Core.Threading.Synchronization;
using Xunit;

namespace LorroTix.Tests
{
    public class WorkerThreadTests
    {
        [Fact]
        public void WorkRunsOnTheWorkerThreadAndSendRethrows()
        {
            using (var context = new WorkerThreadSynchronizationContext())
            using (var posted = new ManualResetEvent(false))
            using (var signal = new AutoResetEvent(false))
            using (var registered = new ManualResetEvent(false))
            {
                // The worker is started before any work is queued to it.
                context.WorkerThread.Start();
                int workerThreadId = 0;
                // Send returns only after the delegate has run, so workerThreadId is already set
                // when the next line reads it.
                context.Send(state => workerThreadId = Thread.CurrentThread.ManagedThreadId, null);
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, workerThreadId);

                int postedThreadId = 0;
                // Post returns before the delegate runs, so the test waits on the event before
                // reading the thread id.
                context.Post(state => { postedThreadId = Thread.CurrentThread.ManagedThreadId; posted.Set(); }, null);
                Assert.True(posted.WaitOne(5000));
                Assert.Equal(workerThreadId, postedThreadId);

                object registeredState = null;
                // The callback receives the state given at registration once the handle is
                // signalled.
                context.WorkerThread.RegisterWaitHandle(signal, state => { registeredState = state; registered.Set(); }, "state");
                signal.Set();
                Assert.True(registered.WaitOne(5000));
                Assert.Equal("state", registeredState);

                // The exception keeps its type and message when it crosses back from the worker
                // thread.
                var error = Assert.Throws<InvalidOperationException>(() => context.Send(state => { throw new InvalidOperationException("failed"); }, null));
                Assert.Equal("failed", error.Message);

                // The worker is stopped before the using blocks dispose the context and events.
                context.WorkerThread.Stop();
            }
        }
    }
}
