/*
 * Base for service messages that include a ComputerInfo as the Computer data member.
 */
using System.Runtime.Serialization;

namespace LorroTix.DTO.Common
{
    [DataContract(Namespace = "https://cloudservice.example")]
    public abstract class ServiceOperationMessageBase 
    {
        [DataMember]
        public ComputerInfo Computer { get; set;}
    }
}
