/*
 * Signs licence terms with a DSA key, reads them back, and checks that the signature stays valid
 * after its DER encoding is shortened and fails after the content is changed. All three tests
 * share one key pair, and each builds its terms through Terms, which makes fresh GUIDs every time.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;
using LorroTix.DTO.Serialization;
using Xunit;

namespace LorroTix.Tests
{
    public class SignedXmlTests
    {
        /// <summary>
        /// ExportParameters(true) includes the private part, so one serializer can both sign and
        /// verify.
        /// </summary>
        private static readonly DSAParameters s_key = new DSACryptoServiceProvider(1024).ExportParameters(true);

        private static ComputerLicenseTerms Terms()
        {
            return new ComputerLicenseTerms
            {
                Product = "Product", ProductId = Guid.NewGuid(), ComputerId = Guid.NewGuid(),
                LicenseeName = "Licensee", Scope = "Scope", Capabilities = "All",
                Fingerprint = new byte[] { 9, 8, 7 }, Type = LicenseType.Paid, Status = LicenseStatus.Acquired,
                TimeZoneId = "UTC", StartDate = new DateTime(2026, 1, 1), ExpiryDate = new DateTime(2027, 1, 1),
                LastCheckInDateTime = new DateTime(2026, 12, 1, 10, 20, 30),
                NextCheckInExpiryDateTime = new DateTime(2027, 1, 1, 10, 20, 30), NeverCheckIn = true
            };
        }

        [Fact]
        public void SignedLicenceIsReadBack()
        {
            var serializer = new ComputerLicenseSerializer(s_key);
            ComputerLicenseTerms terms = Terms();

            ComputerLicenseTerms read = serializer.Deserialize(serializer.Serialize(terms));

            Assert.Equal(terms.ComputerId, read.ComputerId);
            Assert.Equal(terms.ProductId, read.ProductId);
            Assert.Equal(terms.Fingerprint, read.Fingerprint);
            Assert.Equal(LicenseStatus.Acquired, read.Status);
            Assert.Equal(terms.ExpiryDate, read.ExpiryDate);
            Assert.Equal(terms.LastCheckInDateTime, read.LastCheckInDateTime);
            Assert.True(read.NeverCheckIn);
            // NeverExpires is never set in Terms, so it must read back as false.
            Assert.False(read.NeverExpires);
        }

        [Fact]
        public void SignatureWithAShorterDerIntegerIsReadBack()
        {
            var serializer = new ComputerLicenseSerializer(s_key);
            ComputerLicenseTerms terms = Terms();

            // The writer keeps all 20 bytes of r; where r begins with a zero byte, DER drops it.
            for (int i = 0; i < 5000; i++)
            {
                string xml = serializer.Serialize(terms);
                string signature = Regex.Match(xml, "<signature>(.*)</signature>").Groups[1].Value;
                byte[] der = Convert.FromBase64String(signature);
                // The DER layout is SEQUENCE, its length, INTEGER, r's length, then r. A signature
                // is used only when r is 20 bytes long and its first byte is zero.
                if (der[3] != 20 || der[4] != 0)
                    continue;

                // The sequence length drops by one (for instance 44 becomes 43) and r's length
                // becomes 19. Copying from der[5] skips the zero byte and keeps s unchanged.
                byte[] shorter = new byte[der.Length - 1];
                shorter[0] = 0x30;
                shorter[1] = (byte)(der[1] - 1);
                shorter[2] = 0x02;
                shorter[3] = 19;
                Array.Copy(der, 5, shorter, 4, der.Length - 5);

                string shorterXml = xml.Replace(signature, Convert.ToBase64String(shorter));
                Assert.Equal(terms.ComputerId, serializer.Deserialize(shorterXml).ComputerId);
                return;
            }
            // Reached only when none of the signatures had the leading zero.
            Assert.True(false, "No signature had an r that begins with a zero byte.");
        }

        [Fact]
        public void TamperedLicenceIsRefused()
        {
            var serializer = new ComputerLicenseSerializer(s_key);
            // Changing the licensee name alters the signed content while leaving the signature in
            // place.
            string xml = serializer.Serialize(Terms()).Replace("Licensee", "Another");

            Assert.Throws<InvalidSignatureException>(() => serializer.Deserialize(xml));
        }
    }
}
