/*
 * Returns the first certificate in a collection whose thumbprint matches, or null. A null
 * hasPrivateKey accepts any match, while true or false keeps only certificates with or without a
 * private key. validOnly is passed straight to Find.
 */
using System.Linq;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorroTix.CSE.Client.Misc;

namespace LorroTix.CSE.Client.Misc
{
    public static class X509StoreExtensions
    {
        internal static X509Certificate2 FindByThumbprint(this X509Certificate2Collection certificate2Collection, string thumbprint, bool? hasPrivateKey = null, bool validOnly = false)
        {
            var certificates = certificate2Collection.Find(X509FindType.FindByThumbprint, thumbprint, validOnly);
            var certificate = certificates.OfType<X509Certificate2>()
                .FirstOrDefault(cert => !hasPrivateKey.HasValue || cert.HasPrivateKey == hasPrivateKey.Value);
            return certificate;
        }
    }
}
