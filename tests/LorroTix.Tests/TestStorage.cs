using System;
using System.IO;
using LorroTix.CSE.Client.Storage.Registry;
using Microsoft.Win32;

namespace LorroTix.Tests
{
    /// <summary>
    /// A registry key under the current user and a blob folder, both removed on dispose.
    /// </summary>
    internal sealed class TestStorage : IDisposable
    {
        private readonly string m_keyPath = @"Software\LorroTixTests\" + Guid.NewGuid().ToString("N");
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public RegistryStorageFactory Factory
        {
            get { return new RegistryStorageFactory(Registry.CurrentUser, m_keyPath, m_folder); }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(m_keyPath, false);
            if (Directory.Exists(m_folder))
                Directory.Delete(m_folder, true);
        }
    }
}
