using System.IO;
using System.Security.Cryptography;
using LorroTix.Core.IO;

namespace LorroTix.Core.Interop.Packets
{
	/// <summary>
	/// A packet to send, in the layout <see cref="IncomingPacketBuilder"/> reads: Int32 total
	/// length, Int32 opcode, Int32 data length, the data, Int32 signature length, then a SHA1 over
	/// the opcode, data length and data bytes.
	/// </summary>
	public sealed class OutgoingPacket
	{
		private readonly int m_opCode;
		private readonly byte[] m_data;

		private OutgoingPacket(int opCode, byte[] data)
		{
			m_opCode = opCode;
			m_data = data;
		}

		/// <summary>
		/// Creates a packet whose data holds the given values, written by
		/// <see cref="CustomBinaryWriter"/>.
		/// </summary>
		public static OutgoingPacket Create(int opCode, params object[] values)
		{
			using (var stream = new MemoryStream())
			using (var writer = new CustomBinaryWriter(stream))
			{
				foreach (var value in values)
				{
					writer.WriteValue(value);
				}
				writer.Flush();
				return new OutgoingPacket(opCode, stream.ToArray());
			}
		}

		public byte[] ToByteArray()
		{
			using (var signed = new MemoryStream())
			using (var signedWriter = new BinaryWriter(signed))
			using (var sha = SHA1.Create())
			{
				signedWriter.Write(m_opCode);
				signedWriter.Write(m_data.Length);
				signedWriter.Write(m_data);
				signedWriter.Flush();
				byte[] signedBytes = signed.ToArray();
				byte[] signature = sha.ComputeHash(signedBytes);

				using (var packet = new MemoryStream())
				using (var writer = new BinaryWriter(packet))
				{
					writer.Write(sizeof(int) * 4 + m_data.Length + signature.Length);
					writer.Write(signedBytes);
					writer.Write(signature.Length);
					writer.Write(signature);
					writer.Flush();
					return packet.ToArray();
				}
			}
		}
	}
}
