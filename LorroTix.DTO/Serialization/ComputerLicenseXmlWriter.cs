/*
 * Writes a ComputerLicenseTerms as a series of elements under a "license" root, the reverse of
 * ComputerLicenseXmlReader. The base XmlDataWriter takes the target as an XmlWriter or a
 * TextWriter, plus a DSA key and a flag saying whether to dispose it. DoWrite only lists the
 * fields, in the order the reader expects them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LorroTix.Core.Xml;
using LorroTix.DTO.Licensing;

namespace LorroTix.DTO.Serialization
{
    public class ComputerLicenseXmlWriter : XmlDataWriter<ComputerLicenseTerms>
    {
        protected override string RootElementName { get { return "license"; } }
        public ComputerLicenseXmlWriter(XmlWriter xmlWriter, DSA csp, bool disposeCsp)
            : base(xmlWriter, csp, disposeCsp)
        {

        }
        public ComputerLicenseXmlWriter(TextWriter textWriter, DSA csp, bool disposeCsp)
            : base(textWriter, csp, disposeCsp)
        {

        }
            
        protected override void DoWrite(ComputerLicenseTerms xmlData)
        {
            WriteString("product", xmlData.Product);
            // The default GUID format is hyphenated, upper-cased here, for example
            // 0F8FAD5B-D9CB-469F-A165-70867728950E; the reader's Guid constructor parses it back.
            WriteString("product_id", xmlData.ProductId.ToString().ToUpper());
            WriteString("computer_uuid", xmlData.ComputerId.ToString().ToUpper());
            WriteString("licensee_name", xmlData.LicenseeName);
            WriteString("scope", xmlData.Scope);
            WriteString("capabilities", xmlData.Capabilities);
            WriteBinary("fingerprint", xmlData.Fingerprint);
            // Enums are written as integers, so LicenseStatus.Acquired is stored as 2.
            WriteInt32("license_type", (int)xmlData.Type);
            WriteInt32("license_status", (int)xmlData.Status);
            WriteString("time_zone", xmlData.TimeZoneId);
            // Start and expiry use WriteDate while check-in times use WriteDateTime, matching the
            // reader's choice for each element.
            WriteDate("start_date", xmlData.StartDate);
            WriteDate("expiry_date", xmlData.ExpiryDate);
            WriteDateTime("last_check_in", xmlData.LastCheckInDateTime);
            WriteDateTime("check_in_expires", xmlData.NextCheckInExpiryDateTime);
            // Booleans become 1 or 0, which the reader turns back into true for any nonzero value.
            WriteInt32("never_expires", xmlData.NeverExpires ? 1 : 0);
            WriteInt32("never_check_in", xmlData.NeverCheckIn ? 1 : 0);
        }
    }
}
