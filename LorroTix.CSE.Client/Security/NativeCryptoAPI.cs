/*
 * crypt32's certificate store functions, for the registry and service stores. Windows only.
 */
using System;
using System.Runtime.InteropServices;

namespace LorroTix.CSE.Client.Security
{
    /// <summary>
    /// P/Invoke signatures for opening and closing crypt32 certificate stores.
    /// </summary>
    internal static class NativeCryptoAPI
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern IntPtr CertOpenStore(int storeProvider, int encodingType, IntPtr hCryptProv, int flags, IntPtr pvPara);

        /// <summary>
        /// This overload marshals pvPara as a Unicode string, for store providers that take a name;
        /// the IntPtr overload passes other parameter kinds.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CertOpenStore(int storeProvider, int encodingType, IntPtr hCryptProv, int flags, string pvPara);

        /// <summary>
        /// A false return means failure; SetLastError lets Marshal.GetLastWin32Error read the
        /// cause.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CertCloseStore(IntPtr hCertStore, int flags);
    }
}
