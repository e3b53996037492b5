using System.Runtime.Serialization;
using LorroTix.DTO.Common;

namespace LorroTix.DTO.Registration.Operations
{
    /// <summary>
    /// Represends a service fault.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class RegistrationOperationFault : ServiceOperationFaultBase<RegistrationOperationFaultReasonCode>
    {
    }
}
