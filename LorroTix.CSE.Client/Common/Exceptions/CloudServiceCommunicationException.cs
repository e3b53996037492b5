/*
 * Defines the exception family raised around cloud service calls, in which every type carries the
 * name of the called method and the WCF client channel used. Operation faults, security failures
 * and network failures derive from the communication exception. Access-denied refines operation
 * faults and endpoint failures refine network failures, so a catch for a base type also takes its
 * refinements. Each type offers the same three constructor shapes: method and channel, then a
 * message added, then a message and an inner exception added.
 */
using System;
using System.ServiceModel;

namespace LorroTix.CSE.Client.Common.Exceptions
{
	#region CloudServiceCommunicationException
	public class CloudServiceCommunicationException : CloudServiceException
	{
		/// <summary>
		/// Setters are protected, so only this class and derived types can change the call context
		/// after construction.
		/// </summary>
		public String MethodName { get; protected set; }

		public IClientChannel ClientChannel { get; protected set; }

		#region Constructors
		/// <summary>
		/// No message is passed, so the parameterless base constructor runs.
		/// </summary>
		public CloudServiceCommunicationException(String methodName, IClientChannel clientChannel)
		{
			MethodName = methodName;
			ClientChannel = clientChannel;
		}

		public CloudServiceCommunicationException(String methodName, IClientChannel clientChannel, String message)
			: base(message)
		{
			MethodName = methodName;
			ClientChannel = clientChannel;
		}

		/// <summary>
		/// The inner exception keeps the underlying failure reachable through InnerException.
		/// </summary>
		public CloudServiceCommunicationException(String methodName, IClientChannel clientChannel, String message, Exception inner)
			: base(message, inner)
		{
			MethodName = methodName;
			ClientChannel = clientChannel;
		}
		#endregion
	}
	#endregion

	#region CloudServiceOperationFaultException
	/// <summary>
	/// Catch blocks for CloudServiceCommunicationException also receive this type and its
	/// access-denied refinement.
	/// </summary>
	public class CloudServiceOperationFaultException : CloudServiceCommunicationException
	{
		#region Constructors
		public CloudServiceOperationFaultException(String methodName, IClientChannel clientChannel)
			: base(methodName, clientChannel)
		{
		}

		public CloudServiceOperationFaultException(String methodName, IClientChannel clientChannel, String message)
			: base(methodName, clientChannel, message)
		{
		}

		public CloudServiceOperationFaultException(String methodName, IClientChannel clientChannel, String message, Exception inner)
			: base(methodName, clientChannel, message, inner)
		{
		}
		#endregion
	}
	#endregion

	#region CloudServiceSecurityException
	/// <summary>
	/// Sits directly under the communication exception, beside operation faults and network errors
	/// rather than under either of them.
	/// </summary>
	public class CloudServiceSecurityException : CloudServiceCommunicationException
	{
		#region Constructors
		public CloudServiceSecurityException(String methodName, IClientChannel clientChannel)
			: base(methodName, clientChannel)
		{
		}

		public CloudServiceSecurityException(String methodName, IClientChannel clientChannel, String message)
			: base(methodName, clientChannel, message)
		{
		}

		public CloudServiceSecurityException(String methodName, IClientChannel clientChannel, String message, Exception inner)
			: base(methodName, clientChannel, message, inner)
		{
		}
		#endregion
	}
	#endregion

	#region CloudServiceOperationAccessDeniedException
	/// <summary>
	/// Derives from the operation fault type, so handlers for operation faults also receive access
	/// denials; catch this type first when the two must be told apart.
	/// </summary>
	public class CloudServiceOperationAccessDeniedException : CloudServiceOperationFaultException
	{
		#region Constructors
		public CloudServiceOperationAccessDeniedException(String methodName, IClientChannel clientChannel)
			: base(methodName, clientChannel)
		{
		}

		public CloudServiceOperationAccessDeniedException(String methodName, IClientChannel clientChannel, String message)
			: base(methodName, clientChannel, message)
		{
		}

		public CloudServiceOperationAccessDeniedException(String methodName, IClientChannel clientChannel, String message, Exception inner)
			: base(methodName, clientChannel, message, inner)
		{
		}
		#endregion
	}
	#endregion

	#region CloudServiceEndpointException
	/// <summary>
	/// Derives from the network exception declared below it, so a network catch also takes endpoint
	/// failures unless this type is caught first.
	/// </summary>
	public class CloudServiceEndpointException : CloudServiceNetworkException
	{
		#region Constructors
		public CloudServiceEndpointException(String methodName, IClientChannel clientChannel)
			: base(methodName, clientChannel)
		{
		}

		public CloudServiceEndpointException(String methodName, IClientChannel clientChannel, String message)
			: base(methodName, clientChannel, message)
		{
		}

		public CloudServiceEndpointException(String methodName, IClientChannel clientChannel, String message, Exception inner)
			: base(methodName, clientChannel, message, inner)
		{
		}
		#endregion
	}
	#endregion

	#region CloudServiceNetworkException
	/// <summary>
	/// Also the base of CloudServiceEndpointException, which adds no members of its own.
	/// </summary>
	public class CloudServiceNetworkException : CloudServiceCommunicationException
	{
		#region Constructors
		public CloudServiceNetworkException(String methodName, IClientChannel clientChannel)
			: base(methodName, clientChannel)
		{
		}

		public CloudServiceNetworkException(String methodName, IClientChannel clientChannel, String message)
			: base(methodName, clientChannel, message)
		{
		}

		public CloudServiceNetworkException(String methodName, IClientChannel clientChannel, String message, Exception inner)
			: base(methodName, clientChannel, message, inner)
		{
		}
		#endregion
	}
	#endregion
}
