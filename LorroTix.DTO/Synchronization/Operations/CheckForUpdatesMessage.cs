using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization.Operations
{
    /// <summary>
    /// Represents a message contract for flm module update check.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class CheckForUpdatesMessage
    {
        /// <summary>
        /// Gets and sets system architecture info.
        /// </summary>
        [DataMember]
        public bool Is64Bit { get; set; }
        /// <summary>
        /// Gets and sets installed products list.
        /// </summary>
        [DataMember]
        public List<InstalledProductInformation> InstalledProducts { get; set; }
    }
}
