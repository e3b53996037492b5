/*
 * Provider options, each a distinct power of two, so several can be combined with bitwise OR; no
 * member is zero, so an empty set has no name.
 */
namespace LorroTix.CSE.Client.Security
{
    internal enum TrustProviderFlags
    {
        UseIE4Trust = 0x00000001,
        NoIE4Chain = 0x00000002,
        NoPolicyUsage = 0x00000004,
        /// <summary>
        /// The revocation options use bits 0x10 through 0x80.
        /// </summary>
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RevocationCheckChainExcludeRoot = 0x00000080,
        Safer = 0x00000100,
        HashOnly = 0x00000200,
        UseDefaultOSVerCheck = 0x00000400,
        LifetimeSigning = 0x00000800,
    }
}
