/*
 * Groups policy changes: New and Changed carry full ProductPolicy objects with their content,
 * while Removed carries only basic info. The debugger view shows the three counts.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization
{
    [DataContract(Namespace = "https://cloudservice.example")]
    [DebuggerDisplay("New = {New.Count}, Changed = {Changed.Count}, Removed = {Removed.Count}")]
    public class ProductPolicyChanges
    {
        [DataMember]
        public List<ProductPolicy> New { get; set; }
        [DataMember]
        public List<ProductPolicy> Changed { get; set; }
        [DataMember]
        public List<ProductPolicyBasicInfo> Removed { get; set; }
    }
}
