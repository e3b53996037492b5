using System;
using System.Collections.Concurrent;
using System.IO.Pipes;

namespace LorroTix.Core.Interop.NamedPipes
{
	/// <summary>
	/// Maintains a thread-safe pool of <see cref="NamedPipeServerStream"/>s.
	/// </summary>
	public sealed class NamedPipeServerStreamPool : IDisposable
	{
		/// <summary>
		/// The streams initialization parameters.
		/// </summary>
		private readonly NamedPipeServerStreamParameters m_parameters;

		/// <summary>
		/// The underlying pool implementation.
		/// </summary>
		private readonly ConcurrentQueue<NamedPipeServerStream> m_streams;

		/// <summary>
		/// A flag indicating whether the pool is disposed.
		/// </summary>
		private bool m_isDisposed;

		/// <summary>
		/// Initializes a new instance of the <see cref="NamedPipeServerStreamPool"/> class.
		/// </summary>
		/// <param name="parameters">
		/// The streams initialization parameters.
		/// </param>
		internal NamedPipeServerStreamPool(NamedPipeServerStreamParameters parameters)
			: this(parameters, 1)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NamedPipeServerStreamPool"/> class.
		/// </summary>
		/// <param name="parameters">
		/// The streams initialization parameters.
		/// </param>
		/// <param name="initialCount">
		/// The initial capacity of the pool.
		/// </param>
		internal NamedPipeServerStreamPool(NamedPipeServerStreamParameters parameters, int initialCount)
		{
			m_parameters = parameters;
			m_streams = new ConcurrentQueue<NamedPipeServerStream>();

			for (int i = 0; i < initialCount; i++)
			{
				// Streams are created eagerly, so an invalid name or an exhausted instance limit
				// fails here.
				m_streams.Enqueue(CreateNewStream());
			}
		}

		/// <summary>
		/// Gets the streams initialization parameters.
		/// </summary>
		public NamedPipeServerStreamParameters Parameters { get { return m_parameters; } }

		/// <summary>
		/// Disposes the streams in the pool.
		/// </summary>
		public void Dispose()
		{
			// Drained streams are disposed; the flag makes later Returns dispose rather than
			// enqueue, and the lock keeps a Return from enqueuing after the drain.
			lock (m_streams)
			{
				if (m_isDisposed) return;

				NamedPipeServerStream stream;
				while (m_streams.TryDequeue(out stream))
				{
					stream.Dispose();
				}

				m_isDisposed = true;
			}
		}

		/// <summary>
		/// Borrows an item from the stream pool.
		/// </summary>
		/// <returns>
		/// The borrowed stream.
		/// </returns>
		internal NamedPipeServerStream Borrow()
		{
			NamedPipeServerStream stream;

			// The pool grows on demand when empty and never shrinks.
			return m_streams.TryDequeue(out stream) ? stream : CreateNewStream();
		}

		/// <summary>
		/// Returns a stream to the pool.
		/// </summary>
		/// <param name="stream">
		/// The stream to return.
		/// </param>
		internal void Return(NamedPipeServerStream stream)
		{
			lock (m_streams)
			{
				if (m_isDisposed)
				{
					// After the pool is disposed nothing would dispose a queued stream, so it is
					// disposed here.
					stream.Dispose();

					return;
				}

				// Disconnecting frees the stream to wait for a new client before it is reused.
				stream.Disconnect();
				m_streams.Enqueue(stream);
			}
		}

		/// <summary>
		/// For a stream that must not be reused: it is disposed and never enqueued.
		/// </summary>
		internal void Invalidate(NamedPipeServerStream stream)
		{
			stream.Dispose();
		}

		/// <summary>
		/// Creates a new stream object.
		/// </summary>
		/// <returns>
		/// The created stream.
		/// </returns>
		private NamedPipeServerStream CreateNewStream()
		{
			// Elsewhere than on Windows, pipes refuse message mode and pipe security: byte mode
			// serves as well, since the packets carry their own length.
			bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			return new NamedPipeServerStream(
				m_parameters.PipeName,
				m_parameters.PipeDirection,
				m_parameters.MaxNumberOfServerInstances,
				isWindows ? m_parameters.TransmissionMode : PipeTransmissionMode.Byte,
				m_parameters.Options,
				m_parameters.InBufferSize,
				m_parameters.OutBufferSize,
				isWindows ? m_parameters.PipeSecurity : null,
				m_parameters.Inheritability,
				m_parameters.AdditionalAccessRights);
		}
	}
}
