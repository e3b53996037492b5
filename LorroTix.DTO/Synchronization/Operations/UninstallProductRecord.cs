/*
 * Names a product by product code, upgrade code and name, as a data contract in the service
 * namespace.
 */
using System;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization.Operations
{
    [DataContract(Namespace = "https://cloudservice.example")]
    public class UninstallProductRecord
    {
        [DataMember]
        public Guid ProductCode { get; set; }
        [DataMember]
        public Guid UpgradeCode { get; set; }
        [DataMember]
        public string Name { get; set; }
    }
}
