/*
 * Binds XmlDataSerializer to ComputerLicenseTerms. The base class gets the DSA key (the private
 * key for Serialize, the public key for Deserialize), sets up indented XML without a declaration,
 * or a reader with XmlResolver set to null. It then calls CreateReader or CreateWriter here for
 * the license-specific element mapping. The three constructors differ only in where the key comes
 * from: a getter, raw DSA parameters or an X.509 certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;

namespace LorroTix.DTO.Serialization
{
    public sealed class ComputerLicenseSerializer : XmlDataSerializer<ComputerLicenseTerms>
    {
        public ComputerLicenseSerializer(CspGetter cspGetter)
            : base(cspGetter)
        {
        }
        public ComputerLicenseSerializer(DSAParameters dsaParameters)
            : base(dsaParameters)
        {
        }
        public ComputerLicenseSerializer(X509Certificate2 dsaCertificate)
            : base(dsaCertificate)
        {
        }
        /// <summary>
        /// disposeCsp is false when the key belongs to a certificate; it is passed on unchanged.
        /// </summary>
        protected override XmlDataReader<ComputerLicenseTerms> CreateReader(XmlReader reader, DSA csp, bool disposeCsp)
        {
            return new ComputerLicenseXmlReader(reader, csp, disposeCsp);
        }
        protected override XmlDataWriter<ComputerLicenseTerms> CreateWriter(XmlWriter writer, DSA csp,
                                                                                   bool disposeCsp)
        {
            return new ComputerLicenseXmlWriter(writer, csp, disposeCsp);
        }
    }
}
