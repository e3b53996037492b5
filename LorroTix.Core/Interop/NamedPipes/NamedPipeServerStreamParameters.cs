using System.IO;
using System.IO.Pipes;

namespace LorroTix.Core.Interop.NamedPipes
{
	/// <summary>
	/// Contains the initialization parameters of a <see cref="NamedPipeServerStreamPool"/>.
	/// </summary>
	public struct NamedPipeServerStreamParameters
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NamedPipeServerStreamParameters"/> structure.
		/// </summary>
		public NamedPipeServerStreamParameters(string pipeName)
			: this()
		{
			PipeName = pipeName;
			PipeDirection = PipeDirection.InOut;
			// At most 16 server instances share the name; the platform refuses to create more
			// streams past that limit.
			MaxNumberOfServerInstances = 16;
			// In message mode each Write reaches the client as one message.
			TransmissionMode = PipeTransmissionMode.Message;
			// Asynchronous is needed for BeginRead to complete through overlapped I/O rather than
			// a blocked thread.
			Options = PipeOptions.Asynchronous;
			// Zero lets the operating system choose the buffer sizes.
			InBufferSize = 0;
			OutBufferSize = 0;
			PipeSecurity = null;
			Inheritability = HandleInheritability.None;
			AdditionalAccessRights = 0;
		}

		/// <summary>
		/// Gets or sets the name of the pipe.
		/// </summary>
		public string PipeName { get; set; }

		/// <summary>
		/// The direction of a pipe.
		/// </summary>
		public PipeDirection PipeDirection { get; set; }

		/// <summary>
		/// The maximum number of server instances that share a pipe handle.
		/// </summary>
		public int MaxNumberOfServerInstances { get; set; }

		/// <summary>
		/// The transmission mode of a pipe.
		/// </summary>
		public PipeTransmissionMode TransmissionMode { get; set; }

		/// <summary>
		/// The options to use on a pipe.
		/// </summary>
		public PipeOptions Options { get; set; }

		/// <summary>
		/// Gets or sets the input buffer size.
		/// </summary>
		public int InBufferSize { get; set; }

		/// <summary>
		/// Gets or sets the output buffer size.
		/// </summary>
		public int OutBufferSize { get; set; }

		/// <summary>
		/// Gets or sets the access control and audit security for a pipe.
		/// </summary>
		public PipeSecurity PipeSecurity { get; set; }

		/// <summary>
		/// Gets or sets a value that specifies whether the handle is inherited.
		/// </summary>
		public HandleInheritability Inheritability { get; set; }

		/// <summary>
		/// Additional access rights.
		/// </summary>
		public PipeAccessRights AdditionalAccessRights { get; set; }
	}
}
