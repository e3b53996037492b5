/*
 * Wraps a handler method found by reflection. Invoke reads one argument per method parameter, in
 * declaration order, from the packet's data stream. It then calls the method on the given client
 * and returns the result if it is an OutgoingPacket.
 */
using System.Reflection;
using LorroTix.Core.Interop.Packets;
using LorroTix.Core.IO;


namespace LorroTix.Core.Interop.NamedPipes
{
	public sealed class PacketHandler
	{
		public PacketHandler(MethodInfo methodInfo)
		{
			MethodInfo = methodInfo;
		}

		public MethodInfo MethodInfo { get; private set; }

		private object[] ParsePacket(IncomingPacket packet)
		{
			var parameters = MethodInfo.GetParameters();
			var arguments = new object[parameters.Length];

			using (var reader = new CustomBinaryReader(packet.DataStream))
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					arguments[i] = reader.Read(parameters[i].ParameterType);
				}
			}

			return arguments;
		}

		public OutgoingPacket Invoke(object client, IncomingPacket packet)
		{
			var arguments = ParsePacket(packet);
			var response = MethodInfo.Invoke(client, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, arguments, null);

			// A void handler or a result of any other type yields null, and the client then sends
			// no response.
			return response as OutgoingPacket;
		}
	}
}
