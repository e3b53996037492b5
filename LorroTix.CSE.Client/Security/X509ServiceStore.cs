/*
 * Opens a certificate store that belongs to a named Windows service through the native store API
 * and wraps the handle in an X509Store. The store is addressed by the service name, a backslash
 * and the store's system name. Those system names match the enum names except that
 * CertificateAuthority maps to CA.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorroTix.CSE.Client.Misc;
using System.ComponentModel;

namespace LorroTix.CSE.Client.Security
{
    public static class X509ServiceStore
    {
        internal static String StoreNameToString(StoreName storeName)
        {
            switch (storeName)
            {
                case StoreName.AddressBook:
                    return "AddressBook";
                case StoreName.AuthRoot:
                    return "AuthRoot";
                case StoreName.CertificateAuthority:
                    return "CA";
                case StoreName.Disallowed:
                    return "Disallowed";
                case StoreName.My:
                    return "My";
                case StoreName.Root:
                    return "Root";
                case StoreName.TrustedPeople:
                    return "TrustedPeople";
                case StoreName.TrustedPublisher:
                    return "TrustedPublisher";
                default:
                    // Any other value, such as an undefined integer cast to StoreName, throws
                    // ArgumentException.
                    throw new ArgumentException("storeName");
            }
        }

        public static X509Store Open(String serviceName, StoreName storeName, bool readOnly)
        {
            // For example, serviceName MyService with StoreName.CertificateAuthority gives the
            // path MyService\CA. readOnly adds one flag to the fixed ones.
            IntPtr hStore = NativeCryptoAPI.CertOpenStore(10, 65537, IntPtr.Zero, (readOnly ? 32768 : 0) | 327680, string.Format("{0}\\{1}", serviceName, StoreNameToString(storeName)));

            try
            {
                return new X509Store(hStore);
            }
            finally
            {
                // The local handle is closed whether or not the X509Store was created; a failed
                // close throws from finally and replaces the return value.
                if (!NativeCryptoAPI.CertCloseStore(hStore, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
