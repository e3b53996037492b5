/*
 * Runs a background accept loop that hands each incoming pipe connection to a client object built
 * by a caller-supplied factory. The loop thread borrows a stream from the pool, starts an
 * asynchronous wait, and blocks until either a connection completes or the stop event is set. The
 * connection callback then finishes the connection, creates the client and starts it, while the
 * loop moves on to a new stream. Start must be called before connections are accepted, and Dispose
 * stops the loop before releasing the event, the pool and the buffer manager.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.ServiceModel.Channels;
using System.Threading;
using LorroTix.Core.Interop.Packets;

namespace LorroTix.Core.Interop.NamedPipes
{
	public sealed class NamedPipeServer<TClient> : IDisposable, INamedPipeServer
		where TClient : NamedPipeServerClient
	{
		#region Fields

		private readonly Func<INamedPipeServer, NamedPipeServerStream, TClient> m_clientFactory;
		private BufferManager m_bufferManager;
		private bool m_isDisposed;
		private Thread m_mainThread;

		private NamedPipeServerStreamPool m_namedPipeServerStreamPool;
		private EventWaitHandle m_terminateMainThreadEvent;

		#endregion //Fields

		#region Constructor, destructor, initialization

		public NamedPipeServer(NamedPipeServerStreamParameters parameters, Func<INamedPipeServer, NamedPipeServerStream, TClient> clientFactory)
		{
			m_clientFactory = clientFactory;
			m_bufferManager = BufferManager.CreateBufferManager(32, 8192);
			// Manual reset keeps the event signaled, so a Stop made before the loop reaches its
			// wait is not lost.
			m_terminateMainThreadEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
			m_namedPipeServerStreamPool = new NamedPipeServerStreamPool(parameters);
			m_mainThread = new Thread(Run) {
				IsBackground = true
			};
		}

		#endregion //Constructor, destructor, initialization

		#region Properties and indexators

		public void Start()
		{
			m_mainThread.Start();
		}

		public void Stop(bool waitForShutdown)
		{
			m_terminateMainThreadEvent.Set();
			if (waitForShutdown)
			{
				m_mainThread.Join();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public NamedPipeServerStreamPool StreamPool
		{
			get
			{
				return m_namedPipeServerStreamPool;
			}
		}

		public BufferManager BufferManager
		{
			get
			{
				return m_bufferManager;
			}
		}

		#endregion //Properties and indexators

		#region Methods

		public OutgoingPacket InvokePacketHandler(NamedPipeServerClient client, IncomingPacket packet)
		{
			// Clients receive this server from the factory as INamedPipeServer and can route each
			// packet here; the reply comes from the handler registry for TClient.
			return PacketHandlerRegistry<TClient>.Instance.InvokeHandler(client, packet);
		}

		private void Run()
		{
			//Эти события будут следить за состоянием - выйти из потока, или новый клиент подключен
			var waitHandles = new WaitHandle[2] {
				m_terminateMainThreadEvent,
				//А это хэндл - подключился ли клиент
				//(будет ниже выставляться)
				null
			};

			while (true)
			{
				var stream = m_namedPipeServerStreamPool.Borrow();
				var connectionHandle = stream.BeginWaitForConnection(OnClientConnected, stream);
				try
				{
					// The second slot is replaced on each pass, so WaitAny watches the current
					// stream's pending connection alongside the stop event.
					waitHandles[1] = connectionHandle.AsyncWaitHandle;
					//Нужно проверить, это входное соединение, 
					// или установка разрыва соединения
					int waitResult = WaitHandle.WaitAny(waitHandles);
					Debug.Assert(waitResult >= 0, "All events in wait list are expected to be successful.");
					if (waitHandles[waitResult] == m_terminateMainThreadEvent)
					{
						// The stream still waiting for a client is closed too, or a client could
						// connect to a stopped server and wait for an answer forever.
						m_namedPipeServerStreamPool.Invalidate(stream);
						//Завершить главный поток
						break;
					}
				}
				catch (Exception e)
				{
					// A failed stream goes to the pool's Invalidate, and the loop borrows another,
					// so one bad stream does not stop the server.
					m_namedPipeServerStreamPool.Invalidate(stream);
					Trace.Write(e);
				}
			}
		}

		private void OnClientConnected(IAsyncResult ar)
		{
			var stream = ar.AsyncState as NamedPipeServerStream;
			if (stream == null)
			{
				throw new NullReferenceException("connection");
			}

			try
			{
				// This runs on the callback thread; failures here or in the factory are only
				// traced, so one bad connection does not affect the loop.
				stream.EndWaitForConnection(ar);
				var client = CreateServerClient(stream);
				client.Connected();
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}
		}

		private NamedPipeServerClient CreateServerClient(NamedPipeServerStream connection)
		{
			var clientFactory = m_clientFactory;
			if (clientFactory == null)
			{
				throw new Exception("Client factory is not set.");
			}

			return clientFactory(this, connection);
		}

		#region IDisposable members

		~NamedPipeServer()
		{
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			if (m_isDisposed)
			{
				return;
			}

			if (!disposing)
			{
				return;
			}

			//Dispose managed objects
			if (m_terminateMainThreadEvent != null)
			{
				// Join on a never-started thread would throw, so the thread is signaled and joined
				// only after Start. Stopping it before the event and pool are disposed keeps Run
				// from using them after release.
				if ((m_mainThread.ThreadState & System.Threading.ThreadState.Unstarted) != System.Threading.ThreadState.Unstarted)
				{
					//Очистить бесконечное ожидание нового подключения
					m_terminateMainThreadEvent.Set();
					m_mainThread.Join();
				}
				m_terminateMainThreadEvent.Dispose();
				m_terminateMainThreadEvent = null;
				m_mainThread = null;
			}

			if (m_namedPipeServerStreamPool != null)
			{
				m_namedPipeServerStreamPool.Dispose();
				m_namedPipeServerStreamPool = null;
			}

			if (m_bufferManager != null)
			{
				m_bufferManager.Clear();
				m_bufferManager = null;
			}

			m_isDisposed = true;
		}

		#endregion //IDisposable members

		#endregion //Methods
	}
}
