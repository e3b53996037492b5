/*
 * Revocation checking choices: None is zero and WholeChain sets only the lowest bit.
 */
namespace LorroTix.CSE.Client.Security
{
    internal enum RevocationCheckFlags
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }
}
