/*
 * Carries the computer's identity, the IDs of its installed products and the basic info of the
 * policies it has applied, as one data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using LorroTix.DTO.Common;
using LorroTix.DTO.Synchronization;

namespace LorroTix.DTO.Policies.Operations
{
    /// <summary>
    /// Represends an operation request of computer policy synchronization.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class SynchronizationMessage
    {
        [DataMember]
        public ComputerInfo ComputerInformation { get; set; }
        [DataMember]
        public List<Guid> InstalledProducts { get; set; }
        /// <summary>
        /// Entries may be full ProductPolicy objects, which the KnownType on ProductPolicyBasicInfo
        /// allows.
        /// </summary>
        [DataMember]
        public List<ProductPolicyBasicInfo> AppliedPolicies { get; set; }
        /// <summary>
        /// IsRequired=false: a message without this element reads as false.
        /// </summary>
        [DataMember(IsRequired=false)]
        public bool IsCompressionSupported { get; set; }
    }
}
