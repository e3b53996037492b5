using System;

namespace LorroTix.Core.Interop.Packets
{
	/// <summary>
	/// Thrown when a received packet's length fields are out of range.
	/// </summary>
	public class InvalidPacketException : Exception
	{
		public InvalidPacketException(string message)
			: base(message)
		{
		}
	}
}
