using System.Runtime.Serialization;

namespace LorroTix.DTO.Synchronization
{
    /// <summary>
    /// Represents a product policy input mostly by the computer.
    /// </summary>
    [DataContract(Namespace = "https://cloudservice.example")]
    public sealed class ProductPolicy : ProductPolicyBasicInfo
    {
        /// <summary>
        /// Policy data, which may be compressed according to IsContentCompressed.
        /// </summary>
        [DataMember]
        public byte[] Content { get; set; }
        /// <summary>
        /// This is false when the element is left out, so the content is then treated as not
        /// compressed.
        /// </summary>
        [DataMember(IsRequired=false)]
        public bool IsContentCompressed { get; set; }
        /// <summary>
        /// When the element is left out the value is null.
        /// </summary>
        [DataMember(IsRequired=false)]
        public string DownloadUri { get; set; }
    }
}
