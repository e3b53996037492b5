using LorroTix.Core.IO;

namespace LorroTix.Core.Interop.Packets
{
	/// <summary>
	/// A packet received and checked by <see cref="IncomingPacketBuilder"/>.
	/// </summary>
	public sealed class IncomingPacket
	{
		public IncomingPacket(int opCode, BufferStream dataStream)
		{
			OpCode = opCode;
			DataStream = dataStream;
		}

		public int OpCode { get; private set; }

		public BufferStream DataStream { get; private set; }
	}
}
