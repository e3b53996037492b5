/*
 * Identifies one installed product by ID and System.Version; CheckForUpdatesMessage sends a list
 * of these entries.
 */
using System;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization.Operations
{
    /// <summary>
    /// Represends an installed product information.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class InstalledProductInformation
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Version Version { get; set; }
    }
}
