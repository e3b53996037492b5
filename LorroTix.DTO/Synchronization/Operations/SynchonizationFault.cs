/*
 * Synchronization fault that carries the base class's operation, reason text and a
 * SynchronizationFaultReasonCode; ToString prints all three.
 */
using System.Runtime.Serialization;
using LorroTix.DTO.Common;

namespace LorroTix.DTO.Synchronization.Operations
{
    [DataContract(Namespace = "https://cloudservice.example")]
    public class SynchonizationFault : ServiceOperationFaultBase<SynchronizationFaultReasonCode>
    {
    }
}
