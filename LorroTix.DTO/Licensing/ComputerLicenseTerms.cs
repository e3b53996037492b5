/*
 * Holds the terms of one computer's license for one product. ComputerLicenseXmlWriter and
 * ComputerLicenseXmlReader map each property to its own element under a "license" root, so a
 * property added here needs a matching line in both.
 */
using System;
using System.Diagnostics;

namespace LorroTix.DTO.Licensing
{
    [DebuggerDisplay("{Status}")]
    public class ComputerLicenseTerms
    {
        public string Product { get; set; }
        public Guid ProductId { get; set; }
        public Guid ComputerId { get; set; }
        public string LicenseeName { get; set; }
        public string Scope { get; set; }
        public string Capabilities { get; set; }
        public byte[] Fingerprint { get; set; }
        public LicenseType Type { get; set; }
        public LicenseStatus Status { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime LastCheckInDateTime { get; set; }
        public DateTime NextCheckInExpiryDateTime { get; set; }
        /// <summary>
        /// Stored as 1 or 0; on read, any nonzero integer counts as true.
        /// </summary>
        public bool NeverExpires { get; set; }
        public bool NeverCheckIn { get; set; }
    }
}
