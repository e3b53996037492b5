/*
 * Holds the terms of a product license certificate, which LicenseCertificateXmlWriter and
 * LicenseCertificateXmlReader map to and from elements under a "pp_cloud_certificate" root.
 */
using System;

namespace LorroTix.DTO.Licensing
{
    public class LicenseCertificateTerms
    {
        public string Product { get; set; }
        public Guid ProductId { get; set; }
        public Guid Id { get; set; }
        public string Issuer { get; set; }
        public string Acquirer { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int RequiredCheckInInterval { get; set; }
    }
}
