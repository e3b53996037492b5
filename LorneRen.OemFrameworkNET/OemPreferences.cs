/*
 * Holds a tree of preference groups and stores it as a signed, compressed binary file. Lookups
 * split a slash- or backslash-separated path, walk the group dictionaries from Root, and return
 * the preference or its value; the typed forms succeed only when the stored preference is an
 * OemPreference of the requested type. Save writes Root as UTF-8 XML, gzips it and signs the gzip
 * bytes with HMAC-SHA512. The file holds the XML length, the compressed length, the compressed
 * bytes, the hash length and the hash. Load reads that layout back, refuses a mismatched hash
 * before decompressing, and rebuilds Root from the XML.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;

namespace LorneRen.OemFrameworkNET
{
    [DebuggerDisplay("{Root.Name}")]
    public class OemPreferences
    {
        private OemPreferencesGroup m_rootGroup;
        public OemPreferencesGroup Root
        {
            get
            {
                return m_rootGroup;
            }
            set
            {
                m_rootGroup = value;
            }
        }

        public OemPreferences()
        {
            Clear();
        }

        /// <summary>
        /// Load calls this first, so a load that throws leaves Root null instead of the previous
        /// tree.
        /// </summary>
        private void Clear()
        {
            m_rootGroup = null;
        }

        /// <summary>
        /// Both separators are accepted, and the split drops empty segments left by leading or
        /// doubled separators.
        /// </summary>
        private static readonly char[] s_pathSeparators = new char[] { '/', '\\' };

        /// <summary>
        /// Key of the keyed hash that signs a preferences file, so that a file edited and hashed
        /// again with a plain hash is refused.
        /// </summary>
        private static readonly byte[] s_signatureKey = new byte[]
        {
            0x0B, 0x5A, 0x5E, 0xB8, 0x58, 0x0E, 0xAE, 0x89, 0x39, 0x5C, 0xBE, 0x4D, 0x0F, 0x8A, 0x4C, 0x8F,
            0xD0, 0xD0, 0x72, 0x78, 0x09, 0x3E, 0x36, 0xC7, 0x32, 0x7D, 0x92, 0x16, 0x45, 0x80, 0x7B, 0xAE,
            0x1E, 0x74, 0x6C, 0x75, 0x15, 0x28, 0x73, 0xDA, 0xBD, 0xFD, 0xBD, 0xA7, 0x94, 0x46, 0xA9, 0x84,
            0x53, 0x6D, 0x1D, 0xB0, 0x04, 0xCA, 0x8A, 0x5E, 0x5A, 0x50, 0xB5, 0x43, 0xBC, 0x22, 0x77, 0x07,
        };

        public bool TryGetPreference(string preferencePath, out OemPreference preference)
        {
            preference = null;
            if (string.IsNullOrEmpty(preferencePath))
            {
                return false;
            }

            var path = preferencePath.Split(s_pathSeparators, StringSplitOptions.RemoveEmptyEntries);
            // A path needs a group segment and a preference name, so a single segment never
            // matches.
            if (path.Length < 2)
            {
                return false;
            }

            OemPreferencesGroup group = Root;

            // Segments between the first and the last name nested groups. For example,
            // "App/Display/Width" looks up "Display" in Root.Groups, checks that the group is
            // named "Display", then finds "Width" among its preferences. "App/Width" skips the
            // loop and needs Root.Name to be "App".
            for (int i = 1; (group != null) && i < path.Length - 1; ++i)
            {
                if (!group.Groups.TryGetValue(path[i], out group))
                {
                    return false;
                }
            }
            // This check also covers a null Root and a child group whose Name differs from the
            // dictionary key it is stored under.
            if ((group == null) || (group.Name != path[path.Length - 2]))
            {
                return false;
            }

            return group.Preferences.TryGetValue(path[path.Length - 1], out preference);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the path does not resolve, and accepts a preference of
        /// any value type.
        /// </summary>
        public OemPreference GetPreference(string preferencePath)
        {
            OemPreference result;
            if (!TryGetPreference(preferencePath, out result))
            {
                throw new KeyNotFoundException(string.Format("Preference {0} not found", preferencePath));
            }
            return result;
        }

        public bool TryGetPreference<T>(string preferencePath, out OemPreference<T> result)
        {
            result = null;
            OemPreference preference;
            if (!TryGetPreference(preferencePath, out preference))
            {
                return false;
            }

            result = preference as OemPreference<T>;

            return result != null;
        }

        /// <summary>
        /// Throws when the path is missing. Returns null when the preference exists but holds
        /// another value type.
        /// </summary>
        public OemPreference<T> GetPreference<T>(string preferencePath)
        {
            return GetPreference(preferencePath) as OemPreference<T>;
        }

        public T GetValue<T>(string preferencePath, T defaultValue)
        {
            T result;
            if (!TryGetValue<T>(preferencePath, out result))
            {
                result = defaultValue;
            }
            return result;
        }

        public bool TryGetValue<T>(string preferencePath, out T result)
        {
            OemPreference<T> preference;
            if (!TryGetPreference<T>(preferencePath, out preference))
            {
                result = default(T);
                return false;
            }

            result = preference.Value;

            return true;
        }

        /// <summary>
        /// Returns null when the path is missing or the preference is not a byte array; otherwise
        /// the MemoryStream wraps the preference's own array.
        /// </summary>
        public Stream GetStream(string preferencePath)
        {
            OemPreference<byte[]> preference;
            if (!TryGetPreference<byte[]>(preferencePath, out preference))
            {
                return null;
            }

            return new MemoryStream(preference.Value);
        }

        /// <summary>
        /// FileMode.Open makes a missing file throw. Save's FileMode.Create truncates an existing
        /// file.
        /// </summary>
        public void Load(string fileName)
        {
            using (Stream s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Load(s);
            }
        }

        public void Save(string fileName)
        {
            using (Stream s = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(s);
            }
        }

        public void Load(Stream stream)
        {
            Clear();

            BinaryReader reader = new BinaryReader(stream);
            // The uncompressed XML length that Save writes first is skipped here. Only the
            // compressed length that follows controls the read.
            reader.ReadInt32();
            int size = reader.ReadInt32();

            // read the compressed buffer
            using (MemoryStream uncompressed = new MemoryStream(size))
            {
                int totalRead = 0;
                byte[] buffer = new byte[8192];

                HMACSHA512 sha = new HMACSHA512(s_signatureKey);
                using (var shaStream = new CryptoStream(uncompressed,
                    sha, CryptoStreamMode.Write))
                {
                    // Copies exactly size bytes in chunks of at most 8192 through the HMAC, so the
                    // hash covers only the compressed body. For example, a size of 20000 reads
                    // 8192, 8192, then 3616. If the stream ends early, the loop stops with the
                    // bytes it has.
                    while (totalRead < size)
                    {
                        int bytesToRead = buffer.Length;
                        if (totalRead + bytesToRead > size)
                        {
                            bytesToRead = size - totalRead;
                        }

                        int bytesRead = stream.Read(buffer, 0, bytesToRead);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        shaStream.Write(buffer, 0, bytesRead);
                        totalRead += bytesRead;
                    }
                    // Finalizes the HMAC so that sha.Hash is available. It must run before the
                    // stored hash is compared.
                    shaStream.FlushFinalBlock();

                    // The hash length and the hash bytes follow the compressed body, in the order
                    // Save writes them.
                    int hashLength = reader.ReadInt32();
                    byte[] storedHash = reader.ReadBytes(hashLength);

                    byte[] computedHash = sha.Hash;
                    if (computedHash.Length != storedHash.Length)
                    {
                        throw new InvalidSignatureException();
                    }

                    bool signatureMatch = true;
                    for (int i = 0; i < storedHash.Length; ++i)
                    {
                        if (computedHash[i] != storedHash[i])
                        {
                            signatureMatch = false;
                            break;
                        }
                    }
                    if (!signatureMatch)
                    {
                        throw new InvalidSignatureException();
                    }

                    // decompress
                    uncompressed.Seek(0, SeekOrigin.Begin);
                    // The earlier Seek rewinds the buffer after it was written. Decompression
                    // starts only after the signature has matched, and leaveOpen leaves the memory
                    // stream to its own using block.
                    using (GZipStream deflate = new GZipStream(uncompressed,
                        CompressionMode.Decompress, true))
                    {
                        // load the xml stream
                        LoadXml(deflate);
                    }
                }
            }
        }

        public void Save(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            using (MemoryStream uncompressed = new MemoryStream())
            {
                SaveXml(uncompressed);

                // The header starts with the byte count of the uncompressed XML.
                writer.Write((int)uncompressed.Length);

                MemoryStream compressed = null;
                CryptoStream shaStream = null;
                try
                {
                    compressed = new MemoryStream();

                    HMACSHA512 sha = new HMACSHA512(s_signatureKey);
                    shaStream = new CryptoStream(compressed,
                        sha, CryptoStreamMode.Write);

                    // With leaveOpen set, disposing the gzip stream writes its final block without
                    // closing shaStream. FlushFinalBlock can then finish the HMAC over every
                    // compressed byte.
                    using (GZipStream deflate = new GZipStream(shaStream,
                        CompressionMode.Compress, true))
                    {
                        // GetBuffer can be longer than the content, so only Length bytes are
                        // compressed.
                        deflate.Write(uncompressed.GetBuffer(), 0, (int)uncompressed.Length);
                    }
                    shaStream.FlushFinalBlock();

                    // compressed now holds exactly the gzip output; its length and bytes are
                    // written before the hash.
                    writer.Write((int)compressed.Length);
                    writer.Write(compressed.ToArray());

                    byte[] hash = sha.Hash;
                    writer.Write(hash.Length);
                    writer.Write(hash);
                }
                finally
                {
                    // The finally block releases both streams even when compression or writing
                    // throws.
                    if (shaStream != null)
                        shaStream.Dispose();
                    if (compressed != null)
                        compressed.Dispose();
                }
            }
        }

        /// <summary>
        /// Root must be set before saving, because a null Root makes CreateElement throw
        /// NullReferenceException.
        /// </summary>
        private void SaveXml(Stream stream)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(Root.CreateElement(xmlDoc));

            TextWriter writer = new StreamWriter(stream, Encoding.UTF8);
            xmlDoc.Save(writer);
        }

        private void LoadXml(Stream stream)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops the load from fetching external DTDs or entities.
            xmlDoc.XmlResolver = null;

            TextReader reader = new StreamReader(stream, Encoding.UTF8);
            xmlDoc.Load(reader);

            // A new group is built and filled from the document element, replacing the null that
            // Clear left.
            Root = new OemPreferencesGroup();

            Root.LoadElement(xmlDoc.DocumentElement);
        }
    }
}
