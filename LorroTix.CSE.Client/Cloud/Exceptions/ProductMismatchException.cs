/*
 * Exception type with no fields of its own, carrying at most a message; no constructor takes an
 * inner exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace LorroTix.CSE.Client.Cloud.Exceptions
{
    [Serializable]
    public class ProductMismatchException : Exception

    {
        public ProductMismatchException() : base() { }

        public ProductMismatchException(string message) : base(message) { }

        /// <summary>
        /// Deserialization uses this to restore the base Exception state.
        /// </summary>
        protected ProductMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
