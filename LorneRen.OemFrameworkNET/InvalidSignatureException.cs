/*
 * Exception thrown by OemPreferences.Load when the HMAC stored in a preferences file differs in
 * length or in any byte from the one computed over its compressed body.
 */
using System;
using System.Runtime.Serialization;

namespace LorneRen.OemFrameworkNET
{
    public class InvalidSignatureException : ApplicationException
    {
        public InvalidSignatureException()
        {
        }

        public InvalidSignatureException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data.
        /// </summary>
        protected InvalidSignatureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public InvalidSignatureException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
