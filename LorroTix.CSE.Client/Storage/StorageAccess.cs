/*
 * Access levels start at 1, so a default zero value matches neither Read nor ReadWrite.
 */
namespace LorroTix.CSE.Client.Storage
{
    public enum StorageAccess
    {
        Read = 1,
        ReadWrite = 2,
    }
}
