using System;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Common
{
    /// <summary>
    /// Represends a service operation fault.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public abstract class ServiceOperationFaultBase<TFaultReasonCode> where TFaultReasonCode : struct, IConvertible
    {
        /// <summary>
        /// Gets or sets a failed operation name.
        /// </summary>
        [DataMember]
        public string Operation { get; set; }
        /// <summary>
        /// Gets or sets a failure reason.
        /// </summary>
        [DataMember]
        public string FaultReason { get; set; }
        /// <summary>
        /// Gets or sets a failure reason code.
        /// </summary>
        [DataMember]
        public TFaultReasonCode FaultReasonCode { get; set; }

        /// <summary>
        /// Formats a fault into a printable message.
        /// </summary>
        /// <returns>Printable messae.</returns>
        public override string ToString()
        {
            // Produces, for example, "Timeout (Timeout) at Sync". The reason code prints as its
            // enum name when the value is defined.
            return String.Format("{0} ({1}) at {2}", FaultReason, FaultReasonCode, Operation);
        }
    }
}
