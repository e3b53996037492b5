/*
 * Rebuilds a ComputerLicenseTerms from the XML that ComputerLicenseXmlWriter produces under a
 * "license" root. The base XmlDataReader takes the source as an XmlReader, a TextReader or a
 * string, plus a DSA key and a flag saying whether to dispose it. DoRead supplies only the
 * element-to-property mapping, and the elements are read in the same order that DoWrite writes
 * them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;

namespace LorroTix.DTO.Serialization
{
    public class ComputerLicenseXmlReader : XmlDataReader<ComputerLicenseTerms>
    {
        /// <summary>
        /// Kept equal to ComputerLicenseXmlWriter's root name so that the two classes round-trip.
        /// </summary>
        protected override string RootElementName
        {
            get { return "license"; }
        }
        public ComputerLicenseXmlReader(XmlReader xmlReader, DSA csp, bool disposeCsp)
            : base(xmlReader, csp, disposeCsp)
        {

        }
        public ComputerLicenseXmlReader(TextReader textReader, DSA csp, bool disposeCsp)
            : base(textReader, csp, disposeCsp)
        {

        }
        public ComputerLicenseXmlReader(string xmlContent, DSA csp, bool disposeCsp)
            : base(xmlContent, csp, disposeCsp)
        {
        }

        protected override ComputerLicenseTerms DoRead()
        {
            // new Guid accepts the upper-case hyphenated text the writer emits and throws
            // FormatException on malformed text. Type and Status are plain integer casts, so a
            // stored 9 becomes an unnamed LicenseStatus value rather than an error. Dates go
            // through ReadDate while check-in times go through ReadDateTime, mirroring the writer.
            return new ComputerLicenseTerms
            {
                Product = ReadString("product"),
                ProductId = new Guid(ReadString("product_id")),
                ComputerId = new Guid(ReadString("computer_uuid")),
                LicenseeName = ReadString("licensee_name"),
                Scope = ReadString("scope"),
                Capabilities = ReadString("capabilities"),
                Fingerprint = ReadBinary("fingerprint"),
                Type = (LicenseType)ReadInt32("license_type"),
                Status = (LicenseStatus)ReadInt32("license_status"),
                TimeZoneId = ReadString("time_zone"),
                StartDate = ReadDate("start_date"),
                ExpiryDate = ReadDate("expiry_date"),
                LastCheckInDateTime = ReadDateTime("last_check_in"),
                NextCheckInExpiryDateTime = ReadDateTime("check_in_expires"),
                NeverExpires = ReadInt32("never_expires") != 0,
                NeverCheckIn = ReadInt32("never_check_in") != 0
            };
        }
    }
}
