/*
 * Writes a CustomerCertificate as three elements under a "customer_certificate" root, the reverse
 * of CustomerCertificateXmlReader.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Registration.Operations;

namespace LorroTix.DTO.Serialization
{
    public class CustomerCertificateXmlWriter : XmlDataWriter<CustomerCertificate>
    {
        protected override string RootElementName { get { return "customer_certificate"; } }
        public CustomerCertificateXmlWriter(XmlWriter xmlWriter, DSA csp, bool disposeCsp)
            : base(xmlWriter, csp, disposeCsp)
        {

        }
        public CustomerCertificateXmlWriter(TextWriter textWriter, DSA csp, bool disposeCsp)
            : base(textWriter, csp, disposeCsp)
        {

        }
            
        protected override void DoWrite(CustomerCertificate xmlData)
        {
            // Format "B" wraps the hyphenated GUID in braces, unlike the plain format that the
            // license writers use.
            WriteString("certificate_id", xmlData.Id.ToString("B").ToUpper());
            WriteString("customer", xmlData.Customer);
            WriteString("retailer", xmlData.Retailer);
        }
    }
}
