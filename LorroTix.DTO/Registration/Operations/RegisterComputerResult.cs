using System;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Registration.Operations
{
    /// <summary>
    /// Represents a register computer result.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class RegisterComputerResult
    {
        /// <summary>
        /// Gets or sets a computer UUID.
        /// </summary>
        [DataMember]
        public Guid Uuid { get; set; }
        /// <summary>
        /// Get or set a client security certificate in a PKCS12 format.
        /// </summary>
        [DataMember]
        public byte[] ClientCertificateAsPkcs12 { get; set; }
    }
}
