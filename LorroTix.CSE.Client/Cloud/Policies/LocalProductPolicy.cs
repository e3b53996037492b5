/*
 * Keeps one product policy's metadata and content in a storage sub-container named by its braced
 * Guid, and moves it between the cloud DTOs, memory and storage. Update takes a cloud
 * ProductPolicy, unzips its content if flagged, copies the metadata and saves non-recursively.
 * ExportImpl then writes the metadata values and, when content is held, writes the content as a
 * blob and records the returned file name under Path. ImportImpl reads the same values back,
 * filling in defaults and returning false when a required one is missing. Delete removes the blob
 * and clears the container, and ExportBasicInfo hands the metadata back to callers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Compression;
using LorroTix.CSE.Client.Storage;
using LorroTix.CSE.Client.Cloud.Interfaces;
using LorroTix.DTO.Synchronization;
using LorroTix.Core.Extensions;

namespace LorroTix.CSE.Client.Cloud.Policies
{
    /// <summary>
    /// Represents a local policy
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Description} ({Id})")]
    public class LocalProductPolicy : StorableBase
    {
        #region constants

        /// <summary>
        /// Written on export only; ImportImpl never reads it, because the id comes from the
        /// constructor, which the collection parses from the sub-container name.
        /// </summary>
        private const string PolicyUuidValueName = "(GUID)";
        private const string PathValueName = "Path";
        private const string HashValueName = "Hash";
        private const string ChangedOnValueName = "ChangedOn";
        private const string LinkOrderValueName = "LinkOrder";
        private const string DescriptionValueName = "Description";

        /// <summary>
        /// Import parses this exact pattern with the invariant culture, so fractions of a second
        /// are lost on a round trip and the parsed value has an unspecified DateTimeKind.
        /// </summary>
        private const string ChangedOnDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Shared zero-length hash used when no Hash value is stored, so Hash is not null once
        /// ImportImpl gets past the empty-container check.
        /// </summary>
        private static readonly byte[] s_emptyHash = new byte[0];

        #endregion

        #region members

        private readonly Guid m_id;
        private readonly CloudProduct m_product;
        private readonly string m_defaultPolicyFileName;
        private readonly string m_defaultRegistrySubKeyPath;

        private byte[] m_hash;
        private DateTime m_lastModifiedDateTime;
        private string m_description;
        private string m_policyFileName;
        private int m_linkOrder;
        /// <summary>
        /// Decompressed policy content set by Update. It is null until then, and while it is null
        /// ExportImpl writes no blob and leaves any stored Path untouched.
        /// </summary>
        private byte[] m_blob;

        #endregion

        /// <summary>Gets the policy Uuid</summary>
        public Guid Id
        {
            get { return m_id; }
        }

        /// <summary>Gets the product which owns this policy</summary>
        public CloudProduct Product
        {
            get { return m_product; }
        }

        /// <summary>Gets the link order of the policy</summary>
        public int LinkOrder
        {
            get { return m_linkOrder; }
        }

        /// <summary>Gets the description of the policy</summary>
        public string Description
        {
            get { return m_description; }
        }

        /// <summary>Gets the local modification time</summary>
        public DateTime LastModifiedDateTime
        {
            get { return m_lastModifiedDateTime; }
        }

        /// <summary>Gets the hash of the policy</summary>
        public byte[] Hash
        {
            get { return m_hash; }
        }

        /// <summary>Gets the local registry subkey path</summary>
        public string RegistrySubKeyPath
        {
            get { return m_defaultRegistrySubKeyPath; }
        }

        /// <summary>Gets the managed policy file name</summary>
        public string PolicyFileName
        {
            get
            {
                //Return the policy file name only if it was actually imported, otherwise return the default.
                return String.IsNullOrEmpty(m_policyFileName) ? m_defaultPolicyFileName : m_policyFileName;
            }
        }

        /// <inheritdoc />
        public override string StorageName
        {
            // The braced "B" format is the exact form the collection accepts when it parses
            // sub-container names with Guid.TryParseExact.
            get { return m_id.ToString("B"); }
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IEnumerable<IStorable> Child
        {
            get { return Enumerable.Empty<IStorable>(); }
        }

        /// <summary>
        /// m_id must be assigned before SetParentStorageFactory, because that call reads
        /// StorageName, which is built from m_id, to name the sub-factory.
        /// </summary>
        internal LocalProductPolicy
        (
            IStorageFactory parentStorageFactory,
            Guid id,
            CloudProduct product
        )
        {
            m_id = id;
            m_product = product;
            m_defaultPolicyFileName = GetDefaultPolicyFileName();
            m_defaultRegistrySubKeyPath = GetDefaultRegistrySubKeyPath();

            SetParentStorageFactory(parentStorageFactory);
        }

        protected override bool ImportImpl(IStorage storage)
        {
            // An empty container means nothing was saved or it was cleared; the fields are left as
            // they were and false is returned.
            if (storage.IsEmpty)
            {
                return false;
            }

            bool valid = true;
            if (!storage.TryGetString(PathValueName, out m_policyFileName))
            {
                m_policyFileName = String.Empty;
                valid = false;
            }

            // Link order is optional: a missing value becomes 0 without marking the import
            // invalid, unlike Path, Description, Hash and ChangedOn.
            if (!storage.TryGetInt32(LinkOrderValueName, out m_linkOrder))
            {
                m_linkOrder = 0;
            }

            if (!storage.TryGetString(DescriptionValueName, out m_description))
            {
                m_description = String.Empty;
                valid = false;
            }

            if (!storage.TryGetBinary(HashValueName, out m_hash))
            {
                m_hash = s_emptyHash;
                valid = false;
            }

            string modDate;
            // A missing value and a value that does not match the format both fall back to
            // DateTime.MinValue and mark the import invalid.
            if (!storage.TryGetString(ChangedOnValueName, out modDate) ||
                !DateTime.TryParseExact(
                    modDate,
                    ChangedOnDateTimeFormat,
                    CultureInfo.InvariantCulture.DateTimeFormat,
                    DateTimeStyles.None,
                    out m_lastModifiedDateTime
                ))
            {
                m_lastModifiedDateTime = DateTime.MinValue;
                valid = false;
            }

            // A false result makes the collection's Import drop this policy from memory.
            return valid;
        }

        protected override void ExportImpl(IStorage storage)
        {
            storage.SetString(PolicyUuidValueName, Id.ToString("B"));
            storage.SetInt32(LinkOrderValueName, LinkOrder);
            storage.SetString(DescriptionValueName, Description);
            storage.SetBinary(HashValueName, Hash);
            storage.SetString(ChangedOnValueName, LastModifiedDateTime.ToString(ChangedOnDateTimeFormat, CultureInfo.InvariantCulture));

            // With no content held, Path is neither written nor deleted, so a metadata-only export
            // keeps the previously stored file name.
            if (m_blob != null)
            {
                // The blob name is the braced id with ".xml", the same name Delete later removes.
                // SetBlob returns the file name actually used, and that name is stored under Path
                // and cached so PolicyFileName reports it.
                String policyFileStorageName = System.IO.Path.ChangeExtension(Id.ToString("B"), "xml");
                var policyFileName = storage.SetBlob(policyFileStorageName, m_blob);
                storage.SetString(PathValueName, policyFileName);

                m_policyFileName = policyFileName;
            }
        }

        /// <summary>
        /// Built from the in-memory fields without reading storage; the Hash array reference is
        /// shared with this object.
        /// </summary>
        public ProductPolicyBasicInfo ExportBasicInfo()
        {
            var basicInfo = new ProductPolicyBasicInfo
            {
                Id = m_id,
                ProductId = m_product.Uuid,
                Description = m_description,
                LinkOrder = m_linkOrder,
                Modified = m_lastModifiedDateTime,
                Hash = m_hash
            };

            return basicInfo;
        }

        /// <summary>
        /// Updates the local policy with policy received from the cloud
        /// </summary>
        public void Update(ProductPolicy policy)
        {
            // Compressed content is fully decompressed into memory before any storage is touched.
            if (policy.IsContentCompressed)
            {
                using (var inputStream = new MemoryStream(policy.Content))
                {
                    using (GZipStream gZipStream = new GZipStream(inputStream, CompressionMode.Decompress))
                    {
                        m_blob = gZipStream.ReadAllBytes();
                    }
                }
            }
            else
            {
                m_blob = policy.Content;
            }

            m_linkOrder = policy.LinkOrder;
            m_description = policy.Description;
            m_lastModifiedDateTime = policy.Modified;
            m_hash = policy.Hash;

            // Save(false) runs ExportImpl on this object's own container and commits it.
            Save(false);
        }

        /// <summary>
        /// The blob is deleted by the name ExportImpl used, then the values are cleared and
        /// committed. The in-memory fields are not reset, so callers must also drop this object.
        /// </summary>
        public void Delete()
        {
            using (IStorage storage = StorageFactory.Create(StorageAccess.ReadWrite))
            {
                string policyFileStorageName = System.IO.Path.ChangeExtension(Id.ToString("B"), "xml");
                storage.DeleteBlob(policyFileStorageName);
                storage.Clear();
                storage.Commit();
            }
        }

        private string GetDefaultRegistrySubKeyPath()
        {
            return Id.ToString("B");
        }

        private string GetDefaultPolicyFileName()
        {
            // Unlike the braced registry path, this default uses the unbraced "D" form, e.g.
            // "123e4567-e89b-12d3-a456-426614174000.xml".
            return m_id.ToString("D") + ".xml";
        }
    }
}
