/*
 * Creates RegistryStorage objects over one key path under a hive, with blobs in one folder. A sub
 * storage factory goes one key deeper, and its blob folder one folder deeper; an empty name stays
 * where it is.
 */
using System.IO;
using Microsoft.Win32;

namespace LorroTix.CSE.Client.Storage.Registry
{
    public class RegistryStorageFactory : IStorageFactory
    {
        private readonly RegistryKey m_hive;
        private readonly string m_keyPath;
        private readonly string m_fileSystemRoot;

        public RegistryStorageFactory(RegistryKey hive, string keyPath, string fileSystemRoot)
        {
            m_hive = hive;
            m_keyPath = keyPath;
            m_fileSystemRoot = fileSystemRoot;
        }

        /// <summary>
        /// Read opens the key, which gives an empty storage when the key is missing; ReadWrite
        /// creates it.
        /// </summary>
        public IStorage Create(StorageAccess access)
        {
            RegistryKey key = access == StorageAccess.ReadWrite
                ? m_hive.CreateSubKey(m_keyPath)
                : m_hive.OpenSubKey(m_keyPath, false);

            return new RegistryStorage(key, m_fileSystemRoot);
        }

        public IStorageFactory CreateSubStorageFactory(string storageName)
        {
            if (string.IsNullOrEmpty(storageName))
                return this;

            return new RegistryStorageFactory(m_hive, m_keyPath + @"\" + storageName, Path.Combine(m_fileSystemRoot, storageName));
        }
    }
}
