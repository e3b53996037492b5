using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization.Operations
{
    /// <summary>
    /// Represents a result contract containing available flm updates descriptors list. 
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class CheckForUpdatesResult
    {
        /// <summary>
        /// Products whose updates are available for the sender.
        /// </summary>
        [DataMember]
        public List<UpdatedProductRecord> UpdatedProducts { get; set; }
    }
}
