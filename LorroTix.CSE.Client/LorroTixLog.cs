/*
 * Sends each log entry to a list of TraceListeners held by a lazily created single instance. Each
 * write formats the message once. Under the lock that also guards adding and removing listeners,
 * it then passes the message to every listener and flushes it. A listener added or removed during
 * a write therefore waits until that entry is done. With no listeners, an entry is formatted and
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LorroTix.CSE.Client
{
    /// <summary>
    /// The client's log: every entry goes to each listener added.
    /// </summary>
    public class LorroTixLog
    {
        private const string Source = "LorroTix";

        private static LorroTixLog s_instance;

        private readonly List<TraceListener> m_listeners = new List<TraceListener>();

        /// <summary>
        /// Gets the one and only instance
        /// </summary>
        public static LorroTixLog Instance
        {
            get
            {
                // Double-checked locking: only the first caller to pass both checks creates the
                // instance.
                if (s_instance == null)
                    lock (typeof(LorroTixLog))
                        if (s_instance == null)
                            s_instance = new LorroTixLog();

                return s_instance;
            }
        }

        public void AddListener(TraceListener listener)
        {
            lock (m_listeners)
            {
                m_listeners.Add(listener);
            }
        }

        public void RemoveListener(TraceListener listener)
        {
            lock (m_listeners)
            {
                m_listeners.Remove(listener);
            }
        }

        public void WriteInformation(string format, params object[] args)
        {
            Write(TraceEventType.Information, format, args);
        }

        public void WriteWarning(string format, params object[] args)
        {
            Write(TraceEventType.Warning, format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            Write(TraceEventType.Error, format, args);
        }

        public void WriteException(string message, Exception exception)
        {
            // The exception is formatted through its ToString, so the entry carries its type,
            // message and stack trace.
            Write(TraceEventType.Error, "{0}: {1}", new object[] { message, exception });
        }

        private void Write(TraceEventType eventType, string format, object[] args)
        {
            // With no arguments, the format is used as it is, so braces in a plain message do not
            // make string.Format throw; for example, WriteError("a {b}") logs "a {b}".
            string message = args.Length == 0 ? format : string.Format(format, args);
            lock (m_listeners)
            {
                foreach (var listener in m_listeners)
                {
                    // An exception from one listener leaves Write, and the listeners after it miss
                    // that entry.
                    listener.TraceEvent(new TraceEventCache(), Source, eventType, 0, message);
                    listener.Flush();
                }
            }
        }
    }
}
