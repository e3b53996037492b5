/*
 * Attaches a policy to a CloudComputerGroup with an order and enforced and enabled flags;
 * PolicyInfo holds only the policy's basic info, not its content.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization
{
    [DataContract(Namespace = "https://cloudservice.example")]
    [DebuggerDisplay("{Description} ({Id})")]
    public class ProductPolicyLink
    {
        [DataMember]
        public int Order { get; set; }
        [DataMember]
        public bool Enforced { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public ProductPolicyBasicInfo PolicyInfo { get; set; }
    }
}
