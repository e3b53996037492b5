using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization.Operations
{
    /// <summary>
    /// A group in the computer's group tree. Parent links upward, so the chain ends at a group
    /// whose Parent is null.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class CloudComputerGroup
    {
        /// <summary>
        /// Gets or sets a group name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a parent group info.
        /// </summary>
        [DataMember(EmitDefaultValue=false, IsRequired=false)]
        public CloudComputerGroup Parent { get; set; }

        /// <summary>
        /// Gets or sets whether to block inherited policies.
        /// </summary>
        [DataMember(EmitDefaultValue=false, IsRequired=false)]
        public bool BlockInheritance { get; set; }

        /// <summary>
        /// Gets or sets policies applied to a computer.
        /// </summary>
        [DataMember(EmitDefaultValue=false, IsRequired=false)]
        public List<ProductPolicyLink> PolicyDataLinks { get; set; }
    }
}
