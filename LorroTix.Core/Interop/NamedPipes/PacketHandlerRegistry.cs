/*
 * Maps opcodes to handler methods of a client type, building the table once per TClient by
 * scanning its methods for PacketHandlerAttribute. The first access to Instance builds the table.
 * InvokeHandler then looks up each packet's opcode and either invokes the matching handler on the
 * client or falls back to the client's DefaultPacketHandler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LorroTix.Core.Interop.Packets;

namespace LorroTix.Core.Interop.NamedPipes
{
	internal sealed class PacketHandlerRegistry<TClient> where TClient : NamedPipeServerClient
    {
        private static PacketHandlerRegistry<TClient> s_instance;

        private readonly Dictionary<int, PacketHandler> m_packetHandlers = new Dictionary<int, PacketHandler>();

        private PacketHandlerRegistry()
        {
            var clientType = typeof(TClient);

            // These flags return public and non-public instance methods, including inherited
            // public and protected ones, but not private methods declared in base classes.
            var methods = clientType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var methodInfo in methods)
            {
                var attrs = (PacketHandlerAttribute[])methodInfo.GetCustomAttributes(typeof(PacketHandlerAttribute), false);
                if (attrs.Length == 1)
                {
                    var parameters = methodInfo.GetParameters();
                    // Parameters are checked up front, so an unsupported type fails while the
                    // registry is built, not when a packet arrives; the exception leaves the
                    // Instance getter with s_instance still null.
                    foreach (var parameter in parameters)
                    {
                        var t = parameter.ParameterType;
                        if (!IsSupportedParameterType(t))
                        {
                            throw new NotSupportedException(t + " is not supported as a packet handler parameter");
                        }
                    }

                    var handler = new PacketHandler(methodInfo);
                    // Add throws ArgumentException if two methods carry the same opcode.
                    m_packetHandlers.Add(attrs[0].OpCode, handler);
                }
            }
        }

        public static PacketHandlerRegistry<TClient> Instance
        {
            get
            {
                // The unlocked check skips the lock once the table exists; the second check inside
                // the lock stops two threads that both saw null from building two tables.
                if (s_instance == null)
                {
                    lock (typeof(PacketHandlerRegistry<TClient>))
                    {
                        if (s_instance == null)
                        {
                            s_instance = new PacketHandlerRegistry<TClient>();
                        }
                    }
                }

                return s_instance;
            }
        }

        private bool IsSupportedParameterType(Type parameterType)
        {
            // Primitives and strings pass directly; a struct with explicit or sequential layout
            // passes only if every field does, checked recursively, so a struct holding an int and
            // a string passes, while one holding a class-typed field fails.
            if (parameterType.IsPrimitive) return true;
            if (parameterType == typeof(string)) return true;

            if (parameterType.IsExplicitLayout || parameterType.IsLayoutSequential)
            {
                // A structure type
                var fields = parameterType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                
                foreach (var fieldInfo in fields)
                {
                    var fieldType = fieldInfo.FieldType;
                    if (!IsSupportedParameterType(fieldType)) return false;
                }
            }

            // Classes and other reference types cannot be read from a packet.
            return parameterType.IsValueType;
        }

        /// <summary>
        /// The client is the one the packet came from; in the base client, DefaultPacketHandler
        /// throws NotImplementedException, so an unmapped opcode fails unless a derived client
        /// overrides it.
        /// </summary>
        internal OutgoingPacket InvokeHandler(NamedPipeServerClient client, IncomingPacket packet)
		{
			PacketHandler handler;
			if (m_packetHandlers.TryGetValue(packet.OpCode, out handler))
			{
				return handler.Invoke(client, packet);
			}

			return client.DefaultPacketHandler(packet);
		}
	}
}
