using System;

namespace LorroTix.CSE.Client.Common.Exceptions
{
	/// <summary>
	/// Base of the failures of cloud service calls.
	/// </summary>
	public class CloudServiceException : Exception
	{
		public CloudServiceException()
		{
		}

		public CloudServiceException(String message)
			: base(message)
		{
		}

		public CloudServiceException(String message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
