using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LorroTix.DTO.Synchronization.Operations
{
    /// <summary>
    /// Represents cloud computer configuration.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class CloudComputerConfiguration
    {
        /// <summary>
        /// Gets or sets groups to which the computer belongs.
        /// </summary>
        [DataMember]
        public List<CloudComputerGroup> Groups { get; set; }

        /// <summary>
        /// Gets or sets computer synchronization period.
        /// </summary>
        [DataMember]
        public TimeSpan SyncPeriod { get; set; }

        /// <summary>
        /// Gets or sets computer synchronization retry period.
        /// </summary>
        [DataMember]
        public TimeSpan SyncRetryPeriod { get; set; }
    }
}
