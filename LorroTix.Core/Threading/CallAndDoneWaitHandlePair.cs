#region Using
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
#endregion

namespace LorroTix.Core.Threading
{
	/// <summary>
	/// A pair of named events for calling another process: a caller sets the call event and waits
	/// on the done event, which the callee sets through <see cref="ReportDone"/>.
	/// </summary>
	public sealed class CallAndDoneWaitHandlePair : IDisposable
	{
		private const EventWaitHandleRights Rights = EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify;

		private readonly EventWaitHandle m_callWaitHandle;
		private readonly EventWaitHandle m_doneWaitHandle;

		/// <summary>
		/// Opens or creates the events "Global\{prefix}{name}Call" and "Global\{prefix}{name}Done";
		/// the given accounts may wait on and set them.
		/// </summary>
		public CallAndDoneWaitHandlePair(string prefix, string name, SecurityIdentifier[] allowed)
		{
			var security = new EventWaitHandleSecurity();
			foreach (var sid in allowed)
			{
				security.AddAccessRule(new EventWaitHandleAccessRule(sid, Rights, AccessControlType.Allow));
			}

			m_callWaitHandle = NamedEvents.OpenOrCreate(string.Format(@"Global\{0}{1}Call", prefix, name), false, EventResetMode.AutoReset, Rights, security);
			m_doneWaitHandle = NamedEvents.OpenOrCreate(string.Format(@"Global\{0}{1}Done", prefix, name), false, EventResetMode.AutoReset, Rights, security);
		}

		public WaitHandle CallWaitHandle
		{
			get { return m_callWaitHandle; }
		}

		public void ReportDone()
		{
			m_doneWaitHandle.Set();
		}

		public void Dispose()
		{
			m_callWaitHandle.Dispose();
			m_doneWaitHandle.Dispose();
		}
	}
}
