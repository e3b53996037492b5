namespace LorroTix.Core.Interop.Packets
{
	/// <summary>
	/// The states of building incoming packages sent from Clients.
	/// </summary>
	public enum IncomingPacketState
	{
		/// <summary>
		/// Builder states in the order a packet's fields arrive.
		/// </summary>
		PacketLength,
		Opcode,
		DataLength,
		Data,
		SignatureLength,
		Signature,
		Completed,
	}
}
