/*
 * Gives a client access to its hosting server's stream pool, its shared buffer manager, and packet
 * dispatch, which may return a response packet.
 */
using System.ServiceModel.Channels;

using LorroTix.Core.Interop.Packets;

namespace LorroTix.Core.Interop.NamedPipes
{
    public interface INamedPipeServer
    {
        NamedPipeServerStreamPool StreamPool { get; }

        BufferManager BufferManager { get; }

        OutgoingPacket InvokePacketHandler(NamedPipeServerClient client, IncomingPacket packet);
    }
}
