/*
 * Describes a client computer as a data contract in the service namespace; synchronization,
 * registration and other service messages embed it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Common
{
    [DataContract(Namespace = "https://cloudservice.example")]
    public class ComputerInfo
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string OperatingSystem { get; set; }
        [DataMember]
        public string CloudClientVersion { get; set; }
        /// <summary>
        /// EmitDefaultValue=true writes Guid.Empty as well, and IsRequired=false lets a message
        /// without this element read as Guid.Empty.
        /// </summary>
        [DataMember(IsRequired=false, EmitDefaultValue=true)]
        public Guid ComputerSystemProductUuid { get; set; }
        /// <summary>
        /// A null list is left out of the message.
        /// </summary>
        [DataMember(IsRequired=false, EmitDefaultValue=false)]
        public List<String> MacAddresses { get; set; }
    }
}
