/*
 * Identifies a policy by ID, product, hash, modification time and description. KnownType lets a
 * ProductPolicy travel wherever this base type is declared, as in AppliedPolicies or in the
 * Removed list.
 */
using System;
using System.Runtime.Serialization;
using System.Diagnostics;

namespace LorroTix.DTO.Synchronization
{
    /// <summary>
    /// Represends basic policy information. 
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    [DebuggerDisplay("{Description} ({Id})")]
    [KnownType(typeof(ProductPolicy))]
    public class ProductPolicyBasicInfo
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid ProductId { get; set; }
        [DataMember]
        public byte[] Hash { get; set; }
        [DataMember]
        public DateTime Modified { get; set; }
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// IsRequired=false: a message without this element reads as 0.
        /// </summary>
        [DataMember(IsRequired=false)]
        public int LinkOrder { get; set; }
    }
}
