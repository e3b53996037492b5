/*
 * Declares a callback that takes an incoming packet and returns nothing.
 */
using LorroTix.Core.Interop.Packets;

namespace LorroTix.Core.Interop.NamedPipes
{
	internal delegate void PacketHandlerDelegate(IncomingPacket packet);
}
