/*
 * Binds XmlDataSerializer to LicenseCertificateTerms. The base class takes the private DSA key for
 * Serialize and the public one for Deserialize, builds the XML reader or writer, and calls
 * CreateReader or CreateWriter here for the certificate's element mapping. Each constructor only
 * chooses where the key comes from.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;

namespace LorroTix.DTO.Serialization
{
    public sealed class LicenseCertificateSerializer : XmlDataSerializer<LicenseCertificateTerms>
    {
        public LicenseCertificateSerializer(CspGetter cspGetter)
            : base(cspGetter)
        {
        }
        public LicenseCertificateSerializer(DSAParameters dsaParameters)
            : base(dsaParameters)
        {
        }
        public LicenseCertificateSerializer(X509Certificate2 dsaCertificate)
            : base(dsaCertificate)
        {
        }
        /// <summary>
        /// disposeCsp is false when a certificate owns the key, and it is passed through unchanged.
        /// </summary>
        protected override XmlDataReader<LicenseCertificateTerms> CreateReader(XmlReader reader, DSA csp, bool disposeCsp)
        {
            return new LicenseCertificateXmlReader(reader, csp, disposeCsp);
        }
        protected override XmlDataWriter<LicenseCertificateTerms> CreateWriter(XmlWriter writer, DSA csp,
                                                                                   bool disposeCsp)
        {
            return new LicenseCertificateXmlWriter(writer, csp, disposeCsp);
        }
    }
}
