/*
 * Rebuilds a LicenseCertificateTerms from the XML that LicenseCertificateXmlWriter writes under a
 * "pp_cloud_certificate" root. The base reader takes the source as an XmlReader, a TextReader or a
 * string, plus a DSA key and a dispose flag. DoRead maps each element to its property.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;

namespace LorroTix.DTO.Serialization
{
    public class LicenseCertificateXmlReader : XmlDataReader<LicenseCertificateTerms>
    {
        protected override string RootElementName
        {
            // Must equal LicenseCertificateXmlWriter's root name for the pair to round-trip.
            get { return "pp_cloud_certificate"; }
        }
        public LicenseCertificateXmlReader(XmlReader xmlReader, DSA csp, bool disposeCsp)
            : base(xmlReader, csp, disposeCsp)
        {

        }
        public LicenseCertificateXmlReader(TextReader textReader, DSA csp, bool disposeCsp)
            : base(textReader, csp, disposeCsp)
        {

        }
        public LicenseCertificateXmlReader(string xmlContent, DSA csp, bool disposeCsp)
            : base(xmlContent, csp, disposeCsp)
        {
        }

        /// <summary>
        /// Both GUID fields throw FormatException on malformed text; check_in_interval comes back
        /// as a plain Int32.
        /// </summary>
        protected override LicenseCertificateTerms DoRead()
        {
            return new LicenseCertificateTerms
            {
                Product = ReadString("product"),
                ProductId = new Guid(ReadString("product_id")),
                Id = new Guid(ReadString("certificate_id")),
                Issuer = ReadString("issuer"),
                Acquirer = ReadString("acquirer"),
                TimeZoneId = ReadString("time_zone"),
                StartDate = ReadDate("start_date"),
                ExpiryDate = ReadDate("expiry_date"),
                RequiredCheckInInterval = ReadInt32("check_in_interval")
            };
        }
    }

}
