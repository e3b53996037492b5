/*
 * Named store for integers, strings, plain and protected byte arrays and blobs, with nested
 * storage layers listed by name. Callers write with the Set methods, read with Get or TryGet, and
 * apply pending changes with Commit. Instances are disposable, so they should be released after
 * use.
 */
using System;
using System.Collections.Generic;

namespace LorroTix.CSE.Client.Storage
{
    public interface IStorage : IDisposable
    {
        // Indicates if this instance is empty, i.e. does not contain any values. Sub storage are not considered to be
        // values.
        bool IsEmpty { get; }

        // Sets a value inside storage.
        void SetInt32(string name, Int32 value);
        void SetString(string name, string value);
        void SetBinary(string name, byte[] value);
        void SetProtectedBinary(string name, byte[] value);
        /// <summary>
        /// Pairs with the entropy overloads of GetProtectedBinary and TryGetProtectedBinary.
        /// </summary>
        void SetProtectedBinary(string name, byte[] entropy, byte[] value);
        /// <summary>
        /// Returns a path string that GetBlob takes back along with the name.
        /// </summary>
        string SetBlob(string name, byte[] blob);

        // Gets a value inside storage.
        Int32? GetInt32(string name);
        string GetString(string name);
        byte[] GetBinary(string name);
        byte[] GetProtectedBinary(string name);
        byte[] GetProtectedBinary(string name, byte[] entropy);
        byte[] GetBlob(string name, string blobPath);

        // Tries to get a value inside storage.
        bool TryGetInt32(string name, out int result);
        bool TryGetString(string name, out string result);
        bool TryGetBinary(string name, out byte[] result);
        bool TryGetProtectedBinary(string name, out byte[] result);
        bool TryGetProtectedBinary(string name, byte[] entropy, out byte[] result);

        // Clears this storage
        void Clear();

        // Deletes a value.
        void Delete(string name);

        // Deletes a sub-storage.
        void DeleteSubStorage(string name);

        //  Deletes a blob from storage.
        void DeleteBlob(string name);

        // Enumerates the value names present in this storage layer.
        IEnumerable<string> GetValueNames();

        // Enumerates the IStorage objects present in this storage layer.
        IEnumerable<string> GetSubStorageNames();

        // Commits any pending changes.
        void Commit();
    }
}
