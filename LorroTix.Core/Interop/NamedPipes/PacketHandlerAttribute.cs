/*
 * Marks a client method as the handler for one packet opcode, allowing one such attribute per
 * method.
 */
using System;

namespace LorroTix.Core.Interop.NamedPipes
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class PacketHandlerAttribute : Attribute
    {
        public PacketHandlerAttribute(int opCode)
        {
            OpCode = opCode;
        }

        public int OpCode { get; private set; } 
    }

    
}
