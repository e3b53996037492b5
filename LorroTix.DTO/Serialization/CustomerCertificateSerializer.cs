/*
 * Binds XmlDataSerializer to CustomerCertificate. The base class chooses the DSA key (private to
 * write, public to read) and the XML settings, then calls CreateReader or CreateWriter here. The
 * three constructors differ only in how that key is supplied.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Registration.Operations;

namespace LorroTix.DTO.Serialization
{
    public sealed class CustomerCertificateSerializer : XmlDataSerializer<CustomerCertificate>
    {
        public CustomerCertificateSerializer(CspGetter cspGetter)
            : base(cspGetter)
        {
        }
        public CustomerCertificateSerializer(DSAParameters dsaParameters)
            : base(dsaParameters)
        {
        }
        public CustomerCertificateSerializer(X509Certificate2 dsaCertificate)
            : base(dsaCertificate)
        {
        }
        /// <summary>
        /// disposeCsp is false for a certificate-owned key and is passed through unchanged.
        /// </summary>
        protected override XmlDataReader<CustomerCertificate> CreateReader(XmlReader reader, DSA csp, bool disposeCsp)
        {
            return new CustomerCertificateXmlReader(reader, csp, disposeCsp);
        }
        protected override XmlDataWriter<CustomerCertificate> CreateWriter(XmlWriter writer, DSA csp, bool disposeCsp)
        {
            return new CustomerCertificateXmlWriter(writer, csp, disposeCsp);
        }
    }
}
