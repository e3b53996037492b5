/*
 * Obtains named EventWaitHandle objects that processes can share by name. OpenOrCreate opens the
 * event or creates it when missing, while OpenOrWait only opens it, polling until another party
 * creates it or the timeout passes.
 */
#region Using
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
#endregion

namespace LorroTix.Core.Threading
{
	/// <summary>
	/// This class contains static utility methods that enable us to create and use named event,
	/// which allows cross-process synchronization.
	/// </summary>
	[DebuggerStepThrough]
	public static class NamedEvents
	{
		public static EventWaitHandle OpenOrCreate(
			string name, bool initialState, EventResetMode mode, EventWaitHandleRights rights, EventWaitHandleSecurity eventSecurity = null)
		{
			EventWaitHandle result;

			try
			{
				result = EventWaitHandle.OpenExisting(name, rights);
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				// The security descriptor is used only when creating; whether the event was
				// actually new is ignored.
				if (eventSecurity != null)
				{
					bool createdNew;
					result = new EventWaitHandle(initialState, mode, name, out createdNew, eventSecurity);
				}
				else
				{
					result = new EventWaitHandle(initialState, mode, name);
				}
			} 

			return result;
		}

		public static EventWaitHandle OpenOrWait(string name, EventWaitHandleRights rights, TimeSpan timeout)
		{
			EventWaitHandle result = null;

			Stopwatch watch = new Stopwatch();
			watch.Start();

			while (result == null)
			{
				try
				{
					result = EventWaitHandle.OpenExisting(name, rights);
				}
				catch (WaitHandleCannotBeOpenedException)
				{
					// The timeout is checked only after a failed open, so a zero timeout still
					// makes one attempt, and expiry rethrows the original exception.
					if (watch.Elapsed >= timeout)
						throw; //Timed-out

					Thread.Sleep(50);
				}
			}

			return result;
		}
	}
}
