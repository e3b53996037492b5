/*
 * Runs the service in the test process and the console client as a separate process against it.
 * The tests check the client's printed output, the on-demand sync reached through a pair of global
 * named events, the scheduled update check seen in the captured log, and that the pipe no longer
 * answers after the stop. The log listener and the service are process-wide, so trace output from
 * the service threads lands in the capture that the test reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using LorroTix.Core.Interop.NamedPipes;
using LorroTix.Core.Interop.Packets;
using LorroTix.Core.Threading;
using LorroTix.CSE.Client;
using LorroTix.CSE.Service;
using Xunit;

namespace LorroTix.Tests
{
    /// <summary>
    /// The service started and stopped in this process, and the console client run as its own
    /// process against it, as a user runs it.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The subclass only exposes the protected start and stop calls to the test.
        /// </summary>
        private sealed class StartableService : DalriLix
        {
            public void Begin() { OnStart(new string[0]); }
            public void End() { OnStop(); }
        }

        /// <summary>
        /// Service threads write while the test thread reads Text, so every access takes the same
        /// lock.
        /// </summary>
        private sealed class LogCapture : TraceListener
        {
            private readonly StringBuilder m_text = new StringBuilder();
            public string Text { get { lock (m_text) return m_text.ToString(); } }
            public override void Write(string message) { lock (m_text) m_text.Append(message); }
            public override void WriteLine(string message) { lock (m_text) m_text.AppendLine(message); }
        }

        private static string RunConsole(string arguments)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // A new process of the test host's own executable is started, with the console
            // client's path as its first argument and the given arguments after it.
            var startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "\"" + Path.Combine(folder, "LorroTix.CSE.ConsoleClient.exe") + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder
            };
            using (var process = Process.Start(startInfo))
            {
                // All output is read before WaitForExit, so a full output pipe cannot block the
                // child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ConsolePrintsStatusAndUsage()
        {
            string status = RunConsole("/status");
            Assert.Contains("Got products:", status);
            Assert.Contains("Groups:", status);

            // Empty arguments must print the usage text.
            Assert.Contains("Usage:", RunConsole(""));
        }

        [Fact]
        public void ServiceAnswersThePipeTheNamedEventAndItsScheduleUntilStopped()
        {
            var log = new LogCapture();
            LorroTixLog.Instance.AddListener(log);
            var service = new StartableService();
            service.Begin();
            try
            {
                // Without a registered computer and a cloud to reach, both requests fail and say
                // why.
                string sync = RunConsole("/sync");
                Assert.Contains("Could not sync with the cloud.", sync);
                Assert.Contains("Elapsed time:", sync);
                Assert.Contains("could not check for updated products", RunConsole("/cseupdatenow"));

                // Modify lets the test Set the event and Synchronize lets it wait on one.
                const EventWaitHandleRights rights = EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize;
                using (var call = NamedEvents.OpenOrCreate(@"Global\ppcloudSyncCall", false, EventResetMode.AutoReset, rights))
                using (var done = NamedEvents.OpenOrCreate(@"Global\ppcloudSyncDone", false, EventResetMode.AutoReset, rights))
                {
                    // Signalling the call event asks for a sync. The done event must fire within
                    // 10 seconds even though the sync fails, which the log line after it confirms.
                    call.Set();
                    Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)));
                }
                Assert.Contains("An error occurred when syncing on demand", log.Text);

                // The first update check runs a second after the start.
                for (int i = 0; i < 50 && !log.Text.Contains("checking for updates on schedule"); i++)
                    Thread.Sleep(100);
                // The polling above waits at most 50 × 100 ms, about 5 seconds, before this check.
                Assert.Contains("An error occurred when checking for updates on schedule", log.Text);
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the service and its
                // pipe running.
                service.End();
            }

            // A scheduled sync that ends after the stop leaves the disposed timer alone.
            typeof(DalriLix).GetMethod("OnSyncScheduleTimerFired", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });

            IncomingPacket result;
            // After the stop, the pipe must give no reply within 500 ms.
            Assert.False(NamedPipeClient.TrySendPacketTo("dalriLix", TimeSpan.FromMilliseconds(500), OutgoingPacket.Create(1, true), out result));
        }
    }
}
