using System.Runtime.Serialization;
using System.Xml.Serialization;
using LorroTix.DTO.Common;

namespace LorroTix.DTO.Registration.Operations
{
    /// <summary>
    /// Represents a register computer message.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class RegisterComputerMessage
    {
        /// <summary>
        /// Name and system details of the computer being registered.
        /// </summary>
        [DataMember]
        public ComputerInfo ComputerInformation { get; set; }
        /// <summary>
        /// Gets or sets a computer fingerprint.
        /// </summary>
        [DataMember]
        public byte[] ComputerFingerprint { get; set; }
        /// <summary>
        /// Gets or sets a public key.
        /// </summary>
        [DataMember]
        public byte[] PublicKey { get; set; }
    }
}
