/*
 * Create opens a storage object with the requested access, and CreateSubStorageFactory returns a
 * factory for a named nested area.
 */
namespace LorroTix.CSE.Client.Storage
{
    public interface IStorageFactory
    {
        // Creates a IStorage that is backed by this IStorageFactory
        IStorage Create(StorageAccess access);

        // Creates a IStorageFactory that is backed by this IStorageFactory
        IStorageFactory CreateSubStorageFactory(string storageName);
    }
}
