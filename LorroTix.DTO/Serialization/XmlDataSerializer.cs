using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using LorroTix.Core.Xml;

namespace LorroTix.DTO.Serialization
{
    /// <summary>
    /// Base class that holds a factory for the DSA key. Serialize asks it for the private key so it
    /// can sign, and Deserialize asks it for the public key so it can verify.
    /// </summary>
    public abstract class XmlDataSerializer<TXmlData>
    {
        private readonly CspGetter m_cspGetter;
        // False for a certificate, whose key objects the certificate keeps and hands out again.
        private readonly bool m_disposeCsp = true;
        
        protected XmlDataSerializer(CspGetter cspGetter)
        {
            m_cspGetter = cspGetter;
        }
        protected XmlDataSerializer(DSAParameters dsaParameters)
        {
            // A new DSA provider is built on every call and later disposed by the reader or
            // writer, so the parameters captured here are reused each time. Signing needs the
            // private part in the parameters.
            m_cspGetter = (privateKey =>
                               {
                                   var dsa = new DSACryptoServiceProvider();
                                   dsa.ImportParameters(dsaParameters);
                                   return dsa;
                               });
        }
        protected XmlDataSerializer(X509Certificate2 dsaCertificate)
        {
            // With a certificate, the key comes from it on each call and stays the certificate's,
            // so the reader or writer does not dispose it. PrivateKey is needed for Serialize; a
            // certificate holding only a public key can only Deserialize.
            m_disposeCsp = false;
            m_cspGetter = privateKey =>
                               {
                                   var dsa = (privateKey ? dsaCertificate.PrivateKey : dsaCertificate.PublicKey.Key) as DSA;
                                   // A certificate whose key is not DSA, for example RSA, gives
                                   // null after the "as" cast and is rejected here.
                                   if (dsa == null)
                                   {
                                       throw new System.ArgumentException(
                                           "The provided certificate is not a valid DSA certificate");
                                   }
                                   return dsa;
                               };
        }

        public string Serialize(TXmlData xmlData)
        {
            // Unless the key is a certificate's, the writer disposes it, so the getter must hand
            // back an object the writer may dispose.
            var csp = m_cspGetter(true);
            var xmlString = new System.Text.StringBuilder();
            var xmlSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};
            // The output has no XML declaration and is indented. Changing these settings alters
            // the bytes written, though not the XML content.
            using (var writer = CreateWriter(XmlWriter.Create(xmlString, xmlSettings), csp, m_disposeCsp))
            {
                writer.Write(xmlData);
            }
            // The text is read only after the using block, so the writer has been disposed and its
            // output flushed.
            return xmlString.ToString();
        }

        public void Serialize(Stream stream, TXmlData xmlData)
        {
            var csp = m_cspGetter(true);
            var xmlSettings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (var writer = CreateWriter(XmlWriter.Create(stream, xmlSettings), csp, m_disposeCsp))
            {
                writer.Write(xmlData);
            }
        }

        public TXmlData Deserialize(string xmlContent)
        {
            var csp = m_cspGetter(false);
            // XmlResolver is null, so DTDs and external entities in the input are never fetched.
            using (var reader = CreateReader(new XmlTextReader(new StringReader(xmlContent)) { XmlResolver = null }, csp, m_disposeCsp))
            {
                return reader.Read();
            }
        }

        public TXmlData Deserialize(Stream stream)
        {
            var csp = m_cspGetter(false);
            // The stream is not closed by this method beyond what disposing the reader does.
            using (var reader = CreateReader(new XmlTextReader(stream) { XmlResolver = null }, csp, m_disposeCsp))
            {
                return reader.Read();
            }
        }

        protected abstract XmlDataReader<TXmlData> CreateReader(XmlReader reader, DSA csp, bool disposeCsp);
        protected abstract XmlDataWriter<TXmlData> CreateWriter(XmlWriter writer, DSA csp, bool disposeCsp);
    }
}
