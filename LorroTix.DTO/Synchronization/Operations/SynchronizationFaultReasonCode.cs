namespace LorroTix.DTO.Synchronization.Operations
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Classifies synchronization faults.
    /// </summary>
    [DataContract(Namespace = "https://contracts.example")]
    public enum SynchronizationFaultReasonCode
    {
        /// <summary>
        /// Unknown fault.
        /// </summary>
        [EnumMember]
        Unknown,

        /// <summary>
        /// Access to the service was denied.
        /// </summary>
        [EnumMember]
        AccessDenied,

        /// <summary>
        /// This computer has not been registered on the server yet.
        /// </summary>
        [EnumMember]
        ComputerNotFound,
    }
}
