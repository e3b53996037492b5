/*
 * Hosts a Windows service that runs cloud syncs and product update checks, and serves local
 * clients over a named pipe. The constructor builds every resource disarmed: the pipe server with
 * its access rules, an on-demand sync event pair registered on the facade's sync worker thread,
 * and two one-shot timers. OnStart attaches event-log tracing, broadcasts an environment change,
 * starts the pipe server and worker thread, and arms the timers. Each timer callback re-arms its
 * own timer after its run. Pause and stop undo this in reverse, and stop then disposes everything,
 * including the facade singleton.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using LorroTix.CSE.Client;
using LorroTix.CSE.Client.NamedPipes;
using LorroTix.Core.Interop.NamedPipes;
using System.IO.Pipes;
using LorroTix.Core.Threading;
using LorroTix.Core.Threading.Synchronization;
using LorroTix.CSE.Client.Cloud;
using System.Runtime.InteropServices;
using LorroTix.CSE.Service.Interop;


namespace LorroTix.CSE.Service
{
    /// <summary>
    /// Windows service that schedules cloud syncs and product update checks, runs syncs on demand
    /// through a named event pair and at user logon, and serves local clients over the "dalriLix"
    /// named pipe.
    /// </summary>
    public class DalriLix : ServiceBase
    {

        #region Constructor

        public DalriLix()
        {
            ServiceName = "DalriLix";
            // Without it OnSessionChange is never called, and so no sync runs at user logon.
            CanHandleSessionChangeEvent = true;

            // This log backs both the EventLog property and the trace listener that OnStart
            // attaches, so entries from LorroTixLog land under this source.
            m_eventLog = new EventLog { Source = "LorneRen Cloud Client" };

            #region Create named pipe server instance

            var pipeSecurity = new PipeSecurity();
            // Creator owner and LocalSystem get full control; authenticated users may read and
            // write but cannot create pipe instances, change permissions or take ownership.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

            var parameters = new NamedPipeServerStreamParameters("dalriLix")
            {
                PipeSecurity = pipeSecurity
            };

            // The factory lambda builds a LorroTixFacadeServer from the server and stream it
            // receives, so that object carries the facade calls made over the pipe.
            m_namedPipeServer = new NamedPipeServer<LorroTixFacadeServer>(parameters, (server, stream) => new LorroTixFacadeServer(server, stream));

            #endregion Create named pipe server instance

            #region Register named event sync wait handle and schedule timer

            // Signalling the call handle requests a sync; OnCloudSyncFired then reports completion
            // through the same pair so the caller can wait for it.
            m_cloudSyncWaitHandlePair = new CallAndDoneWaitHandlePair("pp", "cloudSync", new[]
            {
                // Interactive user
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                // Service account
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            });

            var synchronizationWorkerThread = LorroTixFacade.Instance.SyncContext.WorkerThread;
            // The pair is passed as the callback state so OnCloudSyncFired can call ReportDone on
            // it; handling begins only once OnStart starts this worker thread.
            synchronizationWorkerThread.RegisterWaitHandle(m_cloudSyncWaitHandlePair.CallWaitHandle, OnCloudSyncFired, m_cloudSyncWaitHandlePair);

            // Created without a due time, so neither timer fires until OnStart arms it. Each one
            // fires once per arming, and the next arming happens only after a run finishes, so
            // runs of the same timer never overlap.
            m_syncScheduleTimer = new Timer(OnSyncScheduleTimerFired);
            m_productUpdateScheduleTimer = new Timer(OnProductUpdateScheduleTimerFired);

            #endregion Register named event sync wait handle and schedule timer
        }

        #endregion Constructor

        #region State

        private readonly Timer m_syncScheduleTimer;
        private readonly Timer m_productUpdateScheduleTimer;
        private readonly NamedPipeServer<LorroTixFacadeServer> m_namedPipeServer;
        private readonly CallAndDoneWaitHandlePair m_cloudSyncWaitHandlePair;
        private readonly EventLog m_eventLog;
        /// <summary>
        /// Set at the end of a successful Dispose so a second call does nothing.
        /// </summary>
        private bool m_isDisposed;
        /// <summary>
        /// Created lazily in OnStart; the null check keeps a repeated start from adding a second
        /// listener.
        /// </summary>
        private EventLogTraceListener m_eventLogTraceListener;

        #endregion State

        #region Properties

        public override EventLog EventLog
        {
            get { return m_eventLog; }
        }

        #endregion

        #region Implementation

        private TimeSpan SyncScheduleTimerInterval
        {
            // Values below one minute are raised to it, e.g. a configured SyncPeriod of 20 s gives
            // 1 min while 15 min stays 15 min.
            get { return Computer.Instance.CloudConfiguration.SyncPeriod < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : Computer.Instance.CloudConfiguration.SyncPeriod; }
        }

        private TimeSpan ProductUpdateScheduleTimerInterval
        {
            get { return Computer.Instance.CloudConfiguration.CheckForUpdatesPeriod < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : Computer.Instance.CloudConfiguration.CheckForUpdatesPeriod; }
        }

        private void OnProductUpdateScheduleTimerFired(object state)
        {
            try
            {
                LorroTixFacade.Instance.UpdateProducts(null);
                LorroTixLog.Instance.WriteInformation("Successfully checked for available updates (on schedule).");
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteException("An error occurred when checking for updates on schedule", ex);
            }
            finally
            {
                // Re-arming in finally keeps the schedule alive after a failed check; the infinite
                // period makes the timer one-shot again. A check that ends after the service
                // stopped finds the timer disposed and leaves it so.
                try { m_productUpdateScheduleTimer.Change(ProductUpdateScheduleTimerInterval, Timeout.InfiniteTimeSpan); }
                catch (ObjectDisposedException) { }
            }
        }

        private void OnSyncScheduleTimerFired(object state)
        {
            try
            {
                // Scheduled and logon syncs pass false, the on-demand path passes true.
                LorroTixFacade.Instance.SyncTask(false);
                LorroTixLog.Instance.WriteInformation("Successfully synced with the cloud (on schedule).");
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteException("An error occurred when syncing on schedule", ex);
            }
            finally
            {
                // Re-arming in finally keeps the schedule alive after a failed sync; the interval
                // is read again so configuration changes take effect on the next run. A sync that
                // ends after the service stopped finds the timer disposed and leaves it so.
                try { m_syncScheduleTimer.Change(SyncScheduleTimerInterval, Timeout.InfiniteTimeSpan); }
                catch (ObjectDisposedException) { }
            }
        }

        private void OnCloudSyncFired(object state)
        {
            try
            {
                LorroTixFacade.Instance.SyncTask(true);
                LorroTixLog.Instance.WriteInformation("Successfully synced with the cloud (on demand).");
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteException("An error occurred when syncing on demand", ex);
            }
            finally
            {
                // ReportDone runs in finally so a waiting caller is released even when the sync
                // throws.
                var callAndDoneWaitHandlePair = state as CallAndDoneWaitHandlePair;
                if (callAndDoneWaitHandlePair != null)
                {
                    callAndDoneWaitHandlePair.ReportDone();
                }
            }
        }

        #endregion Implementation

        #region OnStart()



        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            try
            {
                if (m_eventLogTraceListener == null)
                {
                    // The listener is registered before any other startup step, so startup
                    // failures logged below also reach the event log.
                    m_eventLogTraceListener = new EventLogTraceListener(m_eventLog);
                    LorroTixLog.Instance.AddListener(m_eventLogTraceListener);
                }

                try
                {
                    using (var library = new WinStaLibraryHandle())
                    {
                        if (library.CanBroadcastSystemMessage)
                        {
                            // With WM_WININICHANGE, the "Environment" string tells receiving
                            // windows to reload environment variables; the string lives in
                            // unmanaged memory and is freed in finally.
                            IntPtr hmsg = Marshal.StringToHGlobalUni(@"Environment");
                            try
                            {
                                int response;
                                int dwRecipients = 0;
                                // Sends to all window stations with a 5000 ms timeout, and
                                // BSF_FORCEIFHUNG keeps hung recipients from stalling it past that
                                // limit.
                                var res = library.BroadcastSystemMessage
                                    (IntPtr.Zero, true, 0, 5000, WinStaLibraryHandle.BSF_FORCEIFHUNG, ref dwRecipients, (uint)WindowsMessage.WM_WININICHANGE, UIntPtr.Zero, hmsg, out response);

                                // GetLastWin32Error is meaningful here because the delegate is
                                // declared with SetLastError = true.
                                LorroTixLog.Instance.WriteInformation("BroadcastSystemMessage result: {0}, response: {1}, recipients: {2}, error code: {3}", res, response, dwRecipients, Marshal.GetLastWin32Error());
                            }
                            finally { Marshal.FreeHGlobal(hmsg); }
                        }
                        else
                            LorroTixLog.Instance.WriteWarning("Cannot propagate changes in the environment variables. Function is not supported.");
                    }
                }
                catch (Exception ex)
                {
                    // A failed broadcast is only logged; startup continues.
                    LorroTixLog.Instance.WriteException("Cannot propagate changes in the environment variables", ex);
                }

                // The worker thread starts after the pipe server, and both timers are armed last:
                // the first update check runs after 1 s and the first sync after 30 s.
                m_namedPipeServer.Start();
                var synchronizationWorkerThread = LorroTixFacade.Instance.SyncContext.WorkerThread;
                synchronizationWorkerThread.Start();
                m_syncScheduleTimer.Change(TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
                m_productUpdateScheduleTimer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteException("An error occurred during service startup", ex);
                LorroTixLog.Instance.WriteInformation("Stopping the service..");
                // Stop leads to OnStop, which pauses and disposes whatever was started.
                Stop();
            }
        }

        #endregion

        #region OnStop()

        private void DoPause()
        {
            // Infinite due time and period disarm each timer without disposing it.
            m_syncScheduleTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            m_productUpdateScheduleTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            var synchronizationWorkerThread = LorroTixFacade.Instance.SyncContext.WorkerThread;
            synchronizationWorkerThread.Stop();

            m_namedPipeServer.Stop(true);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);

            // Only logons trigger work; every other session change is ignored.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                try
                {
                    // This sync runs synchronously on the service control thread. On success the
                    // schedule timer restarts, so the next scheduled sync is a full period after
                    // logon; on failure the timer keeps its earlier due time.
                    LorroTixFacade.Instance.SyncTask(false);
                    LorroTixLog.Instance.WriteInformation("Successfully synced with the cloud (on user login).");
                    m_syncScheduleTimer.Change(SyncScheduleTimerInterval, Timeout.InfiniteTimeSpan);
                }
                catch (Exception ex)
                {
                    LorroTixLog.Instance.WriteException("An error occurred when syncing on user login", ex);
                }
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            try
            {
                DoPause();
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteError("An error occurred during service pausing: {0}", ex);
                LorroTixLog.Instance.WriteInformation("Terminating the service..");
                Dispose();
                // If pausing fails, the service disposes itself and ends the process with exit
                // code -1, since it is left in an unknown state.
                Environment.Exit(-1);
            }
        }

        protected override void OnStop()
        {
            base.OnStop();

            try
            {
                DoPause();
            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteError("An error occurred during service stopping: {0}", ex);
                LorroTixLog.Instance.WriteInformation("Terminating the service..");
                Environment.Exit(-1);
            }
            finally
            {
                // Stop must call Dispose
                Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first. The m_isDisposed check then keeps the resource
            // cleanup from running twice, and nothing is released when disposing is false.
            base.Dispose(disposing);

            try
            {
                if (m_isDisposed || !disposing) return;

                if (m_cloudSyncWaitHandlePair != null) m_cloudSyncWaitHandlePair.Dispose();
                if (m_namedPipeServer != null) m_namedPipeServer.Dispose();
                // After the timers are disposed, a callback still running swallows the
                // ObjectDisposedException from its re-arm.
                if (m_syncScheduleTimer != null) m_syncScheduleTimer.Dispose();
                if (m_productUpdateScheduleTimer != null) m_productUpdateScheduleTimer.Dispose();
                LorroTixFacade.Instance.Dispose();

                if (m_eventLogTraceListener != null)
                {
                    LorroTixLog.Instance.RemoveListener(m_eventLogTraceListener);
                    m_eventLogTraceListener.Dispose();
                }

                m_isDisposed = true;

            }
            catch (Exception ex)
            {
                LorroTixLog.Instance.WriteError("An error occurred during service disposing: {0}", ex);
                // Disposal errors are logged and then rethrown to the caller.
                throw;
            }
        }

        #endregion OnStop()
    }

}
