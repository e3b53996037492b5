using System.Collections.Generic;
using System.Linq;

using LorroTix.CSE.Client.Storage;

namespace LorroTix.CSE.Client.Cloud.Interfaces
{
    /// <summary>
    /// Provides an implementation of <see cref="IStorable"/>
    /// </summary>
    public abstract class StorableBase : IStorable
    {
        private IStorageFactory m_storageFactory;

        /// <summary>Gets the storage name for saving use</summary>
        public abstract string StorageName { get; }

        /// <summary>Gets the child storage items, if any</summary>
        public abstract IEnumerable<IStorable> Child { get; }

        /// <summary>
        /// Gets the storage factory
        /// </summary>
        protected IStorageFactory StorageFactory
        {
            get { return m_storageFactory; }
            set { m_storageFactory = value; }
        }

        /// <summary>Sets the storage drive to use while loading and saving with no parameters specified</summary>
        public void SetParentStorageFactory(IStorageFactory parentStorageFactory)
        {
            // Uses StorageName, so an override must already return its value during the base
            // constructor; here it depends only on fields set before this call.
            m_storageFactory = parentStorageFactory.CreateSubStorageFactory(this.StorageName);
        }

        /// <summary>Shortcut method to <see cref="IStorable.Import(IStorageFactory, bool)"/></summary>
        public bool Load()
        {
            return Import(m_storageFactory);
        }

        /// <summary>Shortcut method to <see cref="IStorable.Export(IStorageFactory, bool)"/></summary>
        public void Save()
        {
            Export(m_storageFactory);
        }

        /// <summary>Shortcut method to <see cref="IStorable.Import(IStorageFactory, bool)"/></summary>
        /// <exception cref="System.Security.SecurityException">User doesn't have permission to read</exception>
        public bool Load(bool recursively)
        {
            return Import(m_storageFactory, recursively);
        }

        /// <summary>Shortcut method to <see cref="IStorable.Export(IStorageFactory, bool)"/></summary>
        /// <exception cref="System.Security.SecurityException">User doesn't have permission to save</exception>
        public void Save(bool recursively)
        {
            Export(m_storageFactory, recursively);
        }

        /// <summary>Loads this object and all its child items recursively from the given storage directory</summary>
        /// <param name="storageFactory">Storage drive to use while loading</param>
        public bool Import(IStorageFactory storageFactory)
        {
            return Import(storageFactory, true);
        }

        /// <summary>Saves this object and all its child items recursively to the given storage directory</summary>
        /// <param name="storageFactory">Storage drive to use while saving</param>
        public void Export(IStorageFactory storageFactory)
        {
            Export(storageFactory, true);
        }

        public virtual bool Import(IStorageFactory storageFactory, bool recursively)
        {
            using (IStorage storage = storageFactory.Create(StorageAccess.Read))
            {
                bool imported = this.ImportImpl(storage);

                if (recursively)
                {
                    foreach (var storableItem in this.Child)
                    {
                        // Each child reads from a sub-storage named after it, opened below the
                        // parent's storage.
                        IStorageFactory childStorageFactory = storageFactory.CreateSubStorageFactory(storableItem.StorageName);

                        // The result is true if this object or any child imported something.
                        if (storableItem.Import(childStorageFactory, true))
                        {
                            imported = true;
                        }
                    }
                }

                // Called after the children are loaded, and only then.
                OnImported(recursively);                

                return imported;
            }
        }

        public virtual void Export(IStorageFactory storageFactory, bool recursively)
        {
            using (IStorage storage = storageFactory.Create(StorageAccess.ReadWrite))
            {
                this.ExportImpl(storage);

                // This object's values are committed before any child is written, so a failing
                // child leaves the parent saved.
                storage.Commit();
            }

            if (recursively)
            {
                foreach (var storableItem in this.Child)
                {
                    IStorageFactory childStorageFactory = storageFactory.CreateSubStorageFactory(storableItem.StorageName);
                    storableItem.Export(childStorageFactory, true);
                }
            }

            OnExported(recursively);
        }

        /// <summary>Imports this object from the current storage object</summary>
        protected virtual bool ImportImpl(IStorage storage)
        {
            return false;
        }

        /// <summary>Exports this object to the current storage object</summary>
        protected virtual void ExportImpl(IStorage storage)
        {
        }

        /// <summary>Notification after import completion. If <param name="recursively"/> is true, the method is called after all child objects had been imported.</summary>
        protected virtual void OnImported(bool recursively)
        {
        }

        /// <summary>Notification after export completion. If <param name="recursively"/> is true, the method is called after all child objects had been exported.</summary>
        protected virtual void OnExported(bool recursively)
        {
        }
    }
}
