/*
 * Synchronization reply: a NoChanges flag, the computer's configuration, its products with their
 * license XML, and the policy changes split into new, changed and removed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using LorroTix.DTO.Common;

namespace LorroTix.DTO.Synchronization.Operations
{
    [DataContract(Namespace = "https://cloudservice.example")]
    public class SynchronizationResult 
    {
        [DataMember]
        public bool NoChanges { get; set; }
        [DataMember]
        public CloudComputerConfiguration Configuration { get; set; }
        [DataMember]
        public List<ProductInformation> Products { get; set; }
        [DataMember]
        public ProductPolicyChanges Policies { get; set; }
    }
}
