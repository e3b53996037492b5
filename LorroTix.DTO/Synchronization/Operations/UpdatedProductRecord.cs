/*
 * One entry of CheckForUpdatesResult: a product's ID, name and version, plus a download URI and a
 * file name.
 */
using System;
using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization.Operations
{
    /// <summary>
    /// Represends an updated product info. 
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public class UpdatedProductRecord
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public Version Version { get; set; }
        /// <summary>
        /// Kept as a string, so deserialization does not parse it as a Uri.
        /// </summary>
        [DataMember]
        public string DownloadUri { get; set; }
        [DataMember]
        public string FileName { get; set; }
    }
}
