/*
 * Selects which kind of object is checked; numbering starts at 1, so zero matches nothing.
 */
namespace LorroTix.CSE.Client.Security
{
    internal enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5,
    }
}
