/*
 * Exception type with no fields of its own, carrying only a message and an optional inner
 * exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace LorroTix.CSE.Client.Cloud.Exceptions
{
    [Serializable]
    public class ComputerIdMismatchException : Exception
    {
        public ComputerIdMismatchException() : base() { }

        public ComputerIdMismatchException(string message) : base(message) { }

        public ComputerIdMismatchException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Runtime deserialization calls this, restoring only the state that the base Exception
        /// saved.
        /// </summary>
        protected ComputerIdMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
