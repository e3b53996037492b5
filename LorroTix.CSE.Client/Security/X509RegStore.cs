/*
 * Exposes an open registry key as an X509Store by opening a native certificate store on the key's
 * handle and handing that store handle to X509Store; readOnly only changes one open flag. The
 * native handle is closed in finally once the X509Store is built, and a failed close throws a
 * Win32Exception from the last error instead of returning the store.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;

namespace LorroTix.CSE.Client.Security
{
    public static class X509RegStore
    {
        public static X509Store FromRegistryKey(RegistryKey registryKey, bool readOnly)
        {
            IntPtr hStore = NativeCryptoAPI.CertOpenStore(
                4,
                65537,
                IntPtr.Zero,
                readOnly ? 32768 : 0,
                registryKey.Handle.DangerousGetHandle()
            );

            try
            {
                return new X509Store(hStore);
            }
            finally
            {
                if (!NativeCryptoAPI.CertCloseStore(hStore, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
