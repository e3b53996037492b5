/*
 * Defines the exception for signature failures, which can be built empty, with a message, with a
 * message and an inner exception, or from serialized data.
 */
using System.Runtime.Serialization;

namespace LorroTix.Core.Xml
{
	/// <summary>
	///Invalid signature exception
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public class InvalidSignatureException : System.ApplicationException
	{
		public InvalidSignatureException()
		{
		}

		public InvalidSignatureException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Rebuilds the exception from serialized data by passing the stored state to the base
		/// class.
		/// </summary>
		protected InvalidSignatureException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public InvalidSignatureException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}

	}
}
