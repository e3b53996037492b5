using System.Collections.Generic;
using LorroTix.CSE.Client.Storage;

namespace LorroTix.CSE.Client.Cloud.Interfaces
{
    /// <summary>
    /// Represents an object which can be persisted to a generic storage
    /// </summary>
    public interface IStorable
    {
        /// <summary>Returns the container name where this object will be located</summary>
        string StorageName { get; }

        /// <summary>Returen the list of all the child storable object</summary>
        /// <remarks>Child storable object can be located under this object or it can stand-alone. The StorageName
        /// property can be used to determine where its saved under a IStorageFactory</remarks>
        IEnumerable<IStorable> Child { get; }

        /// <summary>Sets the default storage drive to use while loading and saving the object non-recursively</summary>
        void SetParentStorageFactory(IStorageFactory parentStorageFactory);

        /// <summary>Loads this object and all its child items recursively from this `Storable` classes default storage drive</summary>
        bool Load();

        /// <summary>Saves this object and all its child items recursively to this `Storable` classes default storage drive</summary>
        void Save();

        /// <summary>Loads this object and all its child items from this `Storable` classes default storage drive</summary>
        bool Load(bool recursively);
        
        /// <summary>Saves this object and all its child items to this `Storable` classes default storage drive</summary>
        void Save(bool recursively);

        /// <summary>Loads this object and all its child items recursively from the given storage directory</summary>
        /// <param name="storageFactory">Storage drive to use while loading</param>
        bool Import(IStorageFactory storageFactory, bool recursively);

        /// <summary>Saves this object and all its child items recursively to the given storage directory</summary>
        /// <param name="storageFactory">Storage drive to use while saving</param>
        void Export(IStorageFactory storageFactory, bool recursively);
    }
}
