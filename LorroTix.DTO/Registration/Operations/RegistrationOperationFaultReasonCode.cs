namespace LorroTix.DTO.Registration.Operations
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Classifies registration operation faults.
    /// </summary>
    [DataContract(Namespace = "https://contracts.example")]
    public enum RegistrationOperationFaultReasonCode
    {
        /// <summary>
        /// Unknown reason.
        /// </summary>
        [EnumMember]
        Unknown,

        /// <summary>
        /// Access to the service was denied.
        /// </summary>
        [EnumMember]
        AccessDenied,

        /// <summary>
        /// Computer has already been registered.
        /// </summary>
        [EnumMember]
        AlreadyRegistered,

        /// <summary>
        /// Client certificate is invalid.
        /// </summary>
        [EnumMember]
        InvalidCertificate,

        /// <summary>
        /// Client certificate was not found despite it was specified in the request.
        /// </summary>
        [EnumMember]
        CertificateNotFound,
    }
}
