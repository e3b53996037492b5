/*
 * Stores named values in one registry key and larger blobs as files under a folder on disk.
 * Readers treat a missing key as empty storage and return null, false or an empty list. Writers
 * use the key directly, so they need a non-null key. Protected binary values are encrypted with
 * the Data Protection API at machine scope before they are written and decrypted after they are
 * read, with an optional entropy that must match on both sides. Blob writes and deletes retry on
 * IOException with a growing delay. The instance owns its key and disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace LorroTix.CSE.Client.Storage.Registry
{
    /// <summary>
    /// Provides for an implementation of <see cref="IStorage"/> for any LorroTix node that supports
    /// the Registry as storage back-bone
    /// </summary>
    public class RegistryStorage : IStorage
    {
        #region Instance Fields

        /// <summary>
        /// Can be null. Every getter, deleter and enumerator checks for null and behaves as if the
        /// storage were empty. The setters call it without a check, so they require an existing
        /// key.
        /// </summary>
        private readonly RegistryKey m_registryKey;
        /// <summary>
        /// Base folder for blob files. Blob names are combined with it, and SetBlob creates it on
        /// demand.
        /// </summary>
        private readonly string m_fileSystemRoot;

        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first one releases the key.
        /// </summary>
        private bool m_isDisposed;

        #endregion

        #region Instance Properties

        /// <summary>
        /// Gets root registry key
        /// </summary>
        internal RegistryKey RegistryKey
        {
            get { return m_registryKey; }
        }

        /// <summary>
        /// Gets root folder under file-system, dedicated for this storage. This is where "blobs" are kept.
        /// </summary>
        internal string FileSystemRoot
        {
            get { return m_fileSystemRoot; }
        }

        /// <summary>
        /// Gets a value indicating whether this storage holds no values and no sub storages
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // A missing key counts as empty. Only registry values and subkeys are counted;
                // blob files under FileSystemRoot are not checked.
                return m_registryKey == null ||
                       (m_registryKey.ValueCount == 0 &&
                        m_registryKey.SubKeyCount == 0);
            }
        }

        #endregion

        #region Constructors

        internal RegistryStorage(
            RegistryKey registryKey, string fileSystemRoot)
        {
            // The storage takes ownership of the key and disposes it in Dispose, so the caller
            // should not dispose it separately.
            m_registryKey = registryKey;
            m_fileSystemRoot = fileSystemRoot;
        }

        #endregion

        #region IStorage Members (Setters)

        /// <summary>
        /// Stores given Int32 value
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="value">Value to set</param>
        public void SetInt32(string name, int value)
        {
            // Stored as a DWORD so that GetInt32 reads it back as a boxed int. A value written as
            // another kind would come back as null there.
            m_registryKey.SetValue(name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Stores given String value
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="value">Value to set</param>
        public void SetString(string name, string value)
        {
            m_registryKey.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Stores given Binary value
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="value">Value to set</param>
        public void SetBinary(string name, byte[] value)
        {
            m_registryKey.SetValue(name, value, RegistryValueKind.Binary);
        }

        /// <summary>
        /// Stores given Binary value (protected for admin read only access)
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="value">Value to set</param>
        public void SetProtectedBinary(string name, byte[] value)
        {
            // Uses null entropy, so the value can only be read back through the overload that
            // takes no entropy, or with null entropy.
            SetProtectedBinary(name, null, value);
        }

        /// <summary>
        /// Stores given Binary value (entropy protected for admin read only access)
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="entropy">Entropy to use with encrypting, then again with decrypting</param>
        /// <param name="value">Value to set</param>
        public void SetProtectedBinary(string name, byte[] entropy, byte[] value)
        {
            // Machine scope means any process on this computer can decrypt the value, but it
            // cannot be decrypted on another computer. The entropy given here must be passed again
            // to GetProtectedBinary, or decryption fails.
            byte[] encryptedData = ProtectedData.Protect(value,
                entropy, DataProtectionScope.LocalMachine);

            SetBinary(name, encryptedData);
        }

        /// <summary>
        /// Stores given Blob
        /// </summary>
        /// <param name="name">Relative path for blob, somewhere under <see cref="FileSystemRoot"/></param>
        /// <param name="blob">Value to set</param>
        /// <returns>Path from which stored blob can be read again</returns>
        public string SetBlob(string name, byte[] blob)
        {
             // Prepare path
            string path = Path.Combine(FileSystemRoot, name);

            // Loop, just for the sake of error handling
            int retry = 0;
            while(true)
            {
                // Write blob
                try
                {
                    // Creates the blob's folder, with any subfolder its name holds, and does
                    // nothing if it already exists. File.WriteAllBytes overwrites an existing blob
                    // of the same name.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, blob);
                    // The returned full path is what GetBlob expects as its blobPath argument.
                    return path;
                }
                catch (IOException ex)
                {
                    // Do not retry any more?
                    if (++retry >= 5)
                    {
                        string message = String.Format("Could not set blob: '{0}'", name);
                        // Only IOException is retried; other failures, such as an access denial,
                        // propagate on the first attempt. The delays grow by 100 ms per failure:
                        // 100, 200, 300 and 400 ms. The fifth failure throws after about one
                        // second of waiting in total.
                        throw new ApplicationException(message, ex);
                    }

                    // Wait for current writer to become done (may be security agent)
                    Thread.Sleep(TimeSpan.FromMilliseconds(retry*100));
                }
            }
        }
        #endregion

        #region IStorage Members (Getters)

        /// <summary>
        /// Gets an Int32 value with name specified
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <returns>Value with name requested. Returns null, if value name is non-existing.</returns>
        public int? GetInt32(string name)
        {
            if (m_registryKey == null)
                return null;
            // The 'as' cast yields null both for a missing name and for a value of another type.
            // For example, a QWORD comes back as a long and so returns null here.
            return m_registryKey.GetValue(name) as int?;
        }

        /// <summary>
        /// Gets an String value with name specified
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <returns>Value with name requested. Returns null, if value name is non-existing.</returns>
        public string GetString(string name)
        {
            if (m_registryKey == null)
                return null;
            // A stored value that is not a string, such as a DWORD, also yields null here.
            return m_registryKey.GetValue(name) as string;
        }

        /// <summary>
        /// Gets an Binary value with name specified
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <returns>Value with name requested. Returns null, if value name is non-existing.</returns>
        public byte[] GetBinary(string name)
        {
            if (m_registryKey == null)
                return null;
            return m_registryKey.GetValue(name) as byte[];
        }

        /// <summary>
        /// Gets an Binary value with name specified (protected for admin read only access)
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <returns>Value with name requested. Returns null, if value name is non-existing.</returns>
        public byte[] GetProtectedBinary(string name)
        {
            return GetProtectedBinary(name, null);
        }

        /// <summary>
        /// Gets an Binary value with name specified (entropy protected for admin read only access)
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="entropy">Entropy to use with encrypting, then again with decrypting</param>
        /// <returns>Value with name requested. Returns null, if value name is non-existing.</returns>
        public byte[] GetProtectedBinary(string name, byte[] entropy)
        {
            if (m_registryKey == null)
                return null;
            // An absent value returns null without any attempt at decryption.
            byte[] encryptedData = GetBinary(name);
            if (encryptedData == null)
                return null;
            // Unprotect throws a CryptographicException when the entropy differs from the one used
            // to protect the value, or when the data was protected on another machine.
            return ProtectedData.Unprotect(encryptedData, entropy,
                DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Gets a blob located in the blob storage
        /// </summary>
        /// <param name="name">Name of blob</param>
        /// <param name="blobPath">Path to load bytes from</param>
        /// <returns>Binary content of blob, or null, if blob does not exist</returns>
        public byte[] GetBlob(string name, string blobPath)
        {
            // Reads from the full path that SetBlob returned. A missing file yields null rather
            // than an exception.
            if (File.Exists(blobPath))
                return File.ReadAllBytes(blobPath);
            return null;
        }
        #endregion

        #region IStorage Members (TryGetters)

        /// <summary>
        /// Tries to gets an Int32 value with name specified
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="result">Value with name requested.</param>
        /// <returns>True, if value could be read. False, if value name is non-existing.</returns>
        public bool TryGetInt32(string name, out int result)
        {
            int? actualResult = GetInt32(name);
            if (!actualResult.HasValue)
            {
                // The out value is set to 0 on a miss, so a stored 0 can only be told apart from a
                // miss by the return value.
                result = 0;
                return false;
            }
            result = actualResult.Value;
            return true;
        }

        /// <summary>
        /// Tries to gets an String value with name specified
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="result">Value with name requested.</param>
        /// <returns>True, if value could be read. False, if value name is non-existing.</returns>
        public bool TryGetString(string name, out string result)
        {
            result = GetString(name);
            // Only null means missing, so a stored empty string still returns true.
            return result != null;
        }

        /// <summary>
        /// Tries to gets an Binary value with name specified
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="result">Value with name requested.</param>
        /// <returns>True, if value could be read. False, if value name is non-existing.</returns>
        public bool TryGetBinary(string name, out byte[] result)
        {
            result = GetBinary(name);
            return result != null;
        }

        /// <summary>
        /// Tries to gets an Binary value with name specified (protected for admin read only access)
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="result">Value with name requested.</param>
        /// <returns>True, if value could be read. False, if value name is non-existing.</returns>
        public bool TryGetProtectedBinary(string name, out byte[] result)
        {
            // Decryption errors from GetProtectedBinary propagate as exceptions instead of turning
            // into false.
            result = GetProtectedBinary(name);
            return result != null;
        }

        /// <summary>
        /// Tries to gets an Binary value with name specified (entropy protected for admin read only access)
        /// </summary>
        /// <param name="name">Name of value</param>
        /// <param name="entropy">Entropy to use with encrypting, then again with decrypting</param>
        /// <param name="result">Value with name requested.</param>
        /// <returns>True, if value could be read. False, if value name is non-existing.</returns>
        public bool TryGetProtectedBinary(string name, byte[] entropy, out byte[] result)
        {
            result = GetProtectedBinary(name, entropy);
            return result != null;
        }
        #endregion

        #region IStorage Members (Deleters)

        /// <summary>
        /// Deletes a binary value by name
        /// </summary>
        /// <param name="name">Name of value</param>
        public void Delete(string name)
        {
            if (m_registryKey == null)
                return;
            // Passing false means a missing value name is ignored instead of throwing.
            m_registryKey.DeleteValue(name, false);
        }

        /// <summary>
        /// Deletes a sub storage by name, including content of it
        /// </summary>
        /// <param name="name">Name of sub storage</param>
        public void DeleteSubStorage(string name)
        {
            if (m_registryKey == null)
                return;
            // Removes the subkey together with all of its descendants. The single-argument
            // overload throws ArgumentException when the subkey does not exist. Blob files are not
            // touched.
            m_registryKey.DeleteSubKeyTree(name);
        }
        #endregion

        #region Instance Methods (IStorage)

        public void Clear()
        {
            if (m_registryKey == null)
                return;
            // Removes only this key's own values; subkeys and blob files stay in place.
            // GetValueNames returns an array snapshot, so deleting values inside the loop does not
            // disturb the enumeration.
            foreach (string valueName in m_registryKey.GetValueNames())
                m_registryKey.DeleteValue(valueName);
        }

        /// <summary>
        /// Gets value names
        /// </summary>
        /// <returns>Value names</returns>
        public IEnumerable<string> GetValueNames()
        {
            if (m_registryKey == null)
                return Enumerable.Empty<string>();
            // The returned array is a snapshot taken at call time and does not reflect later
            // changes.
            return m_registryKey.GetValueNames();
        }

        /// <summary>
        /// Gets sub storage names
        /// </summary>
        /// <returns>Sub storage names</returns>
        public IEnumerable<string> GetSubStorageNames()
        {
            if (m_registryKey == null)
                return Enumerable.Empty<string>();
            return m_registryKey.GetSubKeyNames();
        }

        /// <summary>
        /// Deletes a blob from the blob storage
        /// </summary>
        /// <param name="name">Name of blob to delete</param>
        public void DeleteBlob(string name)
        {
            // Find path
            string path = Path.Combine(FileSystemRoot, name);
            // A blob that is not there returns quietly, without entering the retry loop.
            if ( ! File.Exists(path))
                return;

            // Loop, just for the sake of error handling
            int retry = 0;
            while (true)
            {
                // Delete file
                try
                {
                    // Retried on IOException with the same schedule as SetBlob: delays of 100,
                    // 200, 300 and 400 ms, then an exception on the fifth failure.
                    File.Delete(path);
                    break;
                }
                catch (IOException ex)
                {
                    // Do not retry any more?
                    if (++retry >= 5)
                    {
                        string message = String.Format("Could not set blob: '{0}'", name);
                        throw new ApplicationException(message, ex);
                    }

                    // Wait for current writer to become done (may be security agent)
                    Thread.Sleep(TimeSpan.FromMilliseconds(retry * 100));
                }
            }
        }

        /// <summary>
        /// Commits all modifications
        /// </summary>
        public void Commit()
        {
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the resources used by this instance
        /// </summary>
        ~RegistryStorage()
        {
            // Reaches Dispose with false, which returns at once, so the key is released only
            // through an explicit Dispose call.
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources used by this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs the actual work of releasing the resources used by this instance
        /// </summary>
        /// <param name="disposing">True, if this method is called from the
        /// <see cref="IDisposable.Dispose"/> method. False, if it is called from
        /// the finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if ( ! disposing || m_isDisposed)
                return;

            // A storage created without a key has nothing to release, but it is still marked as
            // disposed.
            if (m_registryKey != null)
                m_registryKey.Dispose();

            m_isDisposed = true;
        }

        #endregion
    }
}
