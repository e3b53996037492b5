using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using LorroTix.Core.Interop.Packets;

namespace LorroTix.Core.Interop.NamedPipes
{
	/// <summary>
	/// Represents a client of a NamedPipeServer.
	/// This class can be derived from to provide protocol specific implementation.
	/// </summary>
	public class NamedPipeServerClient
	{
		/// <summary> 
		/// Used to build incoming packets from incoming buffers.
		/// </summary>
		private readonly IncomingPacketBuilder m_packetBuilder;

		/// <summary>
		/// The server hosting the client.
		/// </summary>
		private readonly INamedPipeServer m_server;

		/// <summary>
		/// The pipe stream the client is connected to.
		/// </summary>
		private NamedPipeServerStream m_connection;

		/// <summary>
		/// A flag indicating whether the client disconnected from the server: 1 once it did.
		/// </summary>
		private int m_disconnected;

		/// <summary>
		/// Initializes a new instance of the <see cref="NamedPipeServerClient"/> class.
		/// </summary>
		/// <param name="server">
		/// The owner server.
		/// </param>
		/// <param name="clientConnection">
		/// The client pipe stream.
		/// </param>
		protected internal NamedPipeServerClient(INamedPipeServer server, NamedPipeServerStream clientConnection)
		{
			// The server is kept so Disconnect can hand the stream back to the shared pool and
			// reads can draw buffers from the shared BufferManager.
			m_server = server;
			m_connection = clientConnection;
			m_packetBuilder = new IncomingPacketBuilder();
		}

		/// <summary>
		/// Invoked by the server when the client is connected.
		/// </summary>
		internal void Connected()
		{
			// A pooled stream may be reused, so the builder is cleared of any bytes left from the
			// previous client before the first read.
			m_packetBuilder.Reset();
			// Reading starts before OnConnected, so packets may be handled while OnConnected is
			// still running.
			BeginRead();

			OnConnected();
		}

		/// <summary>
		/// Closes the connection to the pipe.
		/// </summary>
		public void Disconnect()
		{
			// Disconnect can be reached from the read callback and from callers at once; the
			// exchange lets only the first through, or the same stream would be enqueued in the
			// pool twice.
			if (Interlocked.Exchange(ref m_disconnected, 1) == 1) return;

			m_server.StreamPool.Return(m_connection);
			m_connection = null;

			OnDisconnected();
		}

		/// <summary>
		/// Sends a packet to the client.
		/// </summary>
		/// <param name="packet">
		/// The packet to send.
		/// </param>
		public void SendPacket(OutgoingPacket packet)
		{
			var bytes = packet.ToByteArray();
			m_connection.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// A protocol specific virtual method.
		/// Indicates that the stream is connected and able to exchange data with the client.
		/// </summary>
		protected virtual void OnConnected() { }

		/// <summary>
		/// Begins an asynchronous read operation.
		/// </summary>
		private void BeginRead()
		{
			try
			{
				// The buffer belongs to the shared BufferManager; OnReadCallback returns it once
				// the read completes.
				var readBuffer = m_server.BufferManager.TakeBuffer(8192);
				m_connection.BeginRead(readBuffer, 0, readBuffer.Length, OnReadCallback, readBuffer);
			}
			catch (Exception ex)
			{
				Trace.Write(ex);

				Disconnect();

				// The client is disconnected first, then the failure is passed on to the caller.
				throw;
			}
		}
		
		/// <summary>
		/// Invoked when a read operation finishes.
		/// </summary>
		/// <param name="ar">
		/// The asynchronous I/O result.
		/// </param>
		private void OnReadCallback(IAsyncResult ar)
		{
			var readBuffer = ar.AsyncState as byte[];
			// AsyncState is always the buffer handed to BeginRead.
			if (readBuffer == null) throw new ArgumentException("readBuffer");

			try
			{
				// Read the data from the buffer
				var bytesRead = m_connection.EndRead(ar);

				// Zero bytes read means the pipe reached end of stream.
				if (bytesRead == 0)
				{
					// Possibly the client disconnected
					Disconnect();
				}
				else
				{
					ProcessBuffer(readBuffer, bytesRead);
					// The next read is issued only after this buffer is processed, so one client's
					// packets are handled in order, one at a time.
					BeginRead();
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex.StackTrace);

				Disconnect();
			}
			finally
			{
				// Runs on every outcome; the next read takes its own buffer, so this one is no
				// longer used.
				m_server.BufferManager.ReturnBuffer(readBuffer);
			}
		}

		/// <summary>
		/// A protocol specific virtual method.
		/// Indicates that the stream was disconnected and is subsequently closed.
		/// </summary>
		protected virtual void OnDisconnected() { }

		/// <summary>
		/// Processes the packets in the incoming buffer.
		/// </summary>
		/// <param name="readBuffer">
		/// The bytes received from the client.
		/// </param>
		/// <param name="bytesRead">
		/// The number of bytes actually read.
		/// </param>
		private void ProcessBuffer(byte[] readBuffer, int bytesRead)
		{
			var bufferOffset = 0;
			var remainingBytesInBuffer = bytesRead;

			int bytesProcessed;
			// AddBuffer returns true when a packet completes and reports the bytes it consumed;
			// false means the rest was kept in the builder until more data arrives. Example: 100
			// bytes read, first packet uses 40, so the loop continues at offset 40 with 60 left.
			while (remainingBytesInBuffer != 0 && m_packetBuilder.AddBuffer(readBuffer, bufferOffset, remainingBytesInBuffer, out bytesProcessed))
			{
				// Packet complete, process it
				var packet = m_packetBuilder.Build();
				ProcessPacket(packet);
				// Each packet starts with a fresh builder state.
				m_packetBuilder.Reset();

				// Buffer is not over yet, add buffer offset and remaining bytes size
				remainingBytesInBuffer -= bytesProcessed;
				bufferOffset += bytesProcessed;
			}
		}

		/// <summary>
		/// Invokes or generates an outgoing response for the given incoming packet.
		/// </summary>
		/// <param name="incomingPacket">
		/// The incoming request packet.
		/// </param>
		private void ProcessPacket(IncomingPacket incomingPacket)
		{
			var response = m_server.InvokePacketHandler(this, incomingPacket);
			if (response != null)
			{
				SendPacket(response);
			}
		}

		/// <summary>
		/// Invoked by the server when no packet handler is registered for the packet.
		/// </summary>
		/// <param name="packet">
		/// The packet that arrived from the client.
		/// </param>
		/// <returns>
		/// The response packet, or <c>null</c> if no response is required.
		/// </returns>
		protected internal virtual OutgoingPacket DefaultPacketHandler(IncomingPacket packet)
		{
			// When this is not overridden, an unknown opcode throws inside the read callback,
			// which disconnects the client.
			throw new NotImplementedException(string.Format("Handler for packet {0} is not implemented.", packet.OpCode));
		}
	}
}
