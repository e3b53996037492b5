using System;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization
{
    /// <summary>
    /// Represends an installed product information and its license.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class ProductInformation
    {
        /// <summary>
        /// UUID of a product.
        /// </summary>
        [DataMember]
        public Guid Uuid { get; set; }
        /// <summary>
        /// Can be null when the product has no licence.
        /// </summary>
        [DataMember]
        public ProductLicenseInformation License { get; set; }
    }
}
