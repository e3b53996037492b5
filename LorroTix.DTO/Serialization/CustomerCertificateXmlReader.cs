/*
 * Rebuilds a CustomerCertificate from the XML that CustomerCertificateXmlWriter writes under a
 * "customer_certificate" root. The source can be an XmlReader, a TextReader or a string, plus a
 * DSA key and a dispose flag for the base reader.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Registration.Operations;

namespace LorroTix.DTO.Serialization
{
    public class CustomerCertificateXmlReader : XmlDataReader<CustomerCertificate>
    {
        protected override string RootElementName
        {
            get { return "customer_certificate"; }
        }
        public CustomerCertificateXmlReader(XmlReader xmlReader, DSA csp, bool disposeCsp)
            : base(xmlReader, csp, disposeCsp)
        {

        }
        public CustomerCertificateXmlReader(TextReader textReader, DSA csp, bool disposeCsp)
            : base(textReader, csp, disposeCsp)
        {

        }
        public CustomerCertificateXmlReader(string xmlContent, DSA csp, bool disposeCsp)
            : base(xmlContent, csp, disposeCsp)
        {
        }

        /// <summary>
        /// certificate_id holds the braced form the writer emits, such as
        /// {0F8FAD5B-D9CB-469F-A165-70867728950E}; the Guid constructor accepts it and throws
        /// FormatException on malformed text.
        /// </summary>
        protected override CustomerCertificate DoRead()
        {
            return new CustomerCertificate
            {
                Id = new Guid(ReadString("certificate_id")),
                Customer = ReadString("customer"),
                Retailer = ReadString("retailer") 
            };
        }
    }
}
