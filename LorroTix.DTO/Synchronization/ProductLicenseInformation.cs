using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization
{
    /// <summary>
    /// Represends a product license information.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class ProductLicenseInformation
    {
        /// <summary>
        /// The signed licence XML as produced by ComputerLicenseSerializer.
        /// </summary>
        [DataMember]
        public string LicenseXml { get; set; }
    }
}
