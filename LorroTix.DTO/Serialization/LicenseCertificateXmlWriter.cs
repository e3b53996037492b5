/*
 * Writes a LicenseCertificateTerms as elements under a "pp_cloud_certificate" root, in the order
 * LicenseCertificateXmlReader reads them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;

namespace LorroTix.DTO.Serialization
{
    public class LicenseCertificateXmlWriter : XmlDataWriter<LicenseCertificateTerms>
    {
        protected override string RootElementName { get { return "pp_cloud_certificate"; } }
        public LicenseCertificateXmlWriter(XmlWriter xmlWriter, DSA csp, bool disposeCsp)
            : base(xmlWriter, csp, disposeCsp)
        {

        }
        public LicenseCertificateXmlWriter(TextWriter textWriter, DSA csp, bool disposeCsp)
            : base(textWriter, csp, disposeCsp)
        {

        }

        protected override void DoWrite(LicenseCertificateTerms xmlData)
        {
            WriteString("product", xmlData.Product);
            // GUIDs use the default hyphenated format in upper case, which the reader's Guid
            // constructor parses back.
            WriteString("product_id", xmlData.ProductId.ToString().ToUpper());
            WriteString("certificate_id", xmlData.Id.ToString().ToUpper());
            WriteString("issuer", xmlData.Issuer);
            WriteString("acquirer", xmlData.Acquirer);
            WriteString("time_zone", xmlData.TimeZoneId);
            // Dates go through WriteDate, matching the reader's ReadDate for these two elements.
            WriteDate("start_date", xmlData.StartDate);
            WriteDate("expiry_date", xmlData.ExpiryDate);
            WriteInt32("check_in_interval", xmlData.RequiredCheckInInterval);
        }
    }
}
