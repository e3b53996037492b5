/*
 * Wraps the client end of a local named pipe for one request/reply exchange: construct, connect
 * (blocking or with a timeout), then send a packet and read back one reply. Every public instance
 * method first checks the disposed flag, and disposal raises the disconnect hook and closes the
 * stream. The static helpers combine these steps; the Try variants report a timed-out or failed
 * exchange as false with null, while SendPacketTo lets exceptions propagate.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using LorroTix.Core.Interop.Packets;

namespace LorroTix.Core.Interop.NamedPipes
{
	public class NamedPipeClient : IDisposable
	{
		#region Fields

		private NamedPipeClientStream m_clientStream;
		private bool m_isDisposed;

		#endregion //Fields

		#region Constructor, destructor, initialization

		public NamedPipeClient(string pipeName)
		{
			// The "." server name keeps the connection on the local machine; the stream stays
			// unconnected until one of the Connect calls.
			m_clientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		}

		#endregion //Constructor, destructor, initialization

		#region Methods

		public void Connect()
		{
			if (m_isDisposed)
			{
				throw new ObjectDisposedException("namedPipe has been disposed.");
			}

			m_clientStream.Connect();
			OnConnected();
		}

		public bool TryConnect(TimeSpan timeout)
		{
			if (m_isDisposed)
			{
				throw new ObjectDisposedException("namedPipe has been disposed.");
			}

			try
			{
				// Fractional milliseconds are dropped, so 2.7 ms waits 2 ms; only a
				// TimeoutException becomes false, and other connection errors still propagate.
				Connect((int)Math.Floor(timeout.TotalMilliseconds));
				return true;
			}
			catch (TimeoutException)
			{
				return false;
			}
		}

		public void Connect(int timeout)
		{
			if (m_isDisposed)
			{
				throw new ObjectDisposedException("namedPipe has been disposed.");
			}

			m_clientStream.Connect(timeout);
			OnConnected();
		}

		public IncomingPacket SendPacket(OutgoingPacket packet)
		{
			if (m_isDisposed)
			{
				throw new ObjectDisposedException("namedPipe has been disposed.");
			}

			var outgoingBytes = packet.ToByteArray();

			m_clientStream.Write(outgoingBytes, 0, outgoingBytes.Length);

			var builder = new IncomingPacketBuilder();
			var incomingBytes = new byte[8192];
			var incomingBytesOffset = 0;

			// The builder reports through intoPacketOffset how many bytes it took, and the offset
			// and remaining count move past them before the builder is called again; once the
			// buffer is used up, the pipe is read again. A read of zero bytes means the server
			// closed the pipe, which raises the disconnect hook and returns null.
			var numberOfBytesRead = m_clientStream.Read(incomingBytes, 0, incomingBytes.Length);
			while (numberOfBytesRead != 0)
			{
				int intoPacketOffset;
				var done = builder.AddBuffer(incomingBytes, incomingBytesOffset, numberOfBytesRead, out intoPacketOffset);
				if (done)
				{
					return builder.Build();
				}

				numberOfBytesRead -= intoPacketOffset;
				incomingBytesOffset += intoPacketOffset;
				if (numberOfBytesRead == 0)
				{
					incomingBytesOffset = 0;
					numberOfBytesRead = m_clientStream.Read(incomingBytes, 0, incomingBytes.Length);
				}
			}

			Disconnected();
			return null;
		}

		private void Disconnected()
		{
			OnDisconnected();
		}

		protected virtual void OnDisconnected()
		{
		}

		protected virtual void OnConnected()
		{
		}

		#region IDisposable members

		~NamedPipeClient()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Finalization does no work here; only an explicit Dispose closes the stream, and a
			// second call returns at once.
			if (m_isDisposed || !disposing)
			{
				return;
			}

			//Dispose managed resources
			if (m_clientStream != null)
			{
				//Disconnect from the server
				Disconnected();
				m_clientStream.Dispose();
				m_clientStream = null;
			}

			m_isDisposed = true;
		}

		#endregion //IDisposable members

		#endregion //Methods

		#region Static members

		public static NamedPipeClient ConnectTo(string pipeName)
		{
			var namedPipe = new NamedPipeClient(pipeName);
			namedPipe.Connect();
			return namedPipe;
		}

		public static NamedPipeClient ConnectTo(string pipeName, TimeSpan timeout)
		{
			var namedPipe = new NamedPipeClient(pipeName);
			if (namedPipe.TryConnect(timeout))
			{
				return namedPipe;
			}

			// A client that failed to connect is disposed so its stream is released, and callers
			// must check the result for null.
			namedPipe.Dispose();
			return null;
		}

		public static bool TryConnect(string pipeName, TimeSpan timeout, out NamedPipeClient client)
		{
			client = new NamedPipeClient(pipeName);
			if (client.TryConnect(timeout))
			{
				//Connected
				return true;
			}

			client.Dispose();
			client = null;
			return false;
		}

		public static IncomingPacket SendPacketTo(string pipeName, OutgoingPacket packet)
		{
			using (var namedPipe = ConnectTo(pipeName))
			{
				return namedPipe.SendPacket(packet);
			}
		}

		public static bool TrySendPacketTo(string pipeName, TimeSpan timeSpan, OutgoingPacket packet, out IncomingPacket result)
		{
			NamedPipeClient namedPipe;
			if (!TryConnect(pipeName, timeSpan, out namedPipe))
			{
				result = null;
				return false;
			}

			try
			{
				using (namedPipe)
				{
					// Disposing right after the reply makes each exchange a single-connection
					// round trip; a null reply still returns true.
					result = namedPipe.SendPacket(packet);
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("An error occurred when sending packet to the {0}: {1}", pipeName, ex);
				result = null;
				return false;
			}

			return true;
		}

		#endregion //Static members
	}
}
