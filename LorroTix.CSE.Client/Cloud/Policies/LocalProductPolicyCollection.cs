/*
 * Holds a product's local policies keyed by id under the "Policies" storage container and keeps
 * them in step with the cloud and with storage. Add and Update both go through AddOrUpdate, which
 * creates a policy for an unknown id and lets each policy save itself. Remove and RemoveAll have
 * each policy delete its blob and values, then delete that policy's sub-container from this
 * collection's storage. The overridden Import reloads known policies, discovers new ones from
 * sub-container names, and drops known ones whose stored values no longer load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LorroTix.CSE.Client.Cloud.Interfaces;
using LorroTix.CSE.Client.Common;
using LorroTix.DTO.Synchronization;
using LorroTix.CSE.Client.Storage;

namespace LorroTix.CSE.Client.Cloud.Policies
{
    /// <summary>
    /// Represents a collection of local product policies
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Count = {m_policies.Count}")]
    public class LocalProductPolicyCollection : StorableBase, IEnumerable<LocalProductPolicy>
    {
        #region members

        /// <summary>
        /// Each key equals its value's Id, because AddOrUpdate and Import both add entries under
        /// the id the policy was built with.
        /// </summary>
        private readonly Dictionary<Guid, LocalProductPolicy> m_policies;
        private readonly CloudProduct m_product;

        #endregion

        /// <summary>Gets the product which owns the cloud policies</summary>
        public CloudProduct Product
        {
            get { return m_product; }
        }

        /// <summary>Gets the number of policies in the collection</summary>
        public int Count
        {
            get { return m_policies.Count; }
        }

        /// <inheritdoc />
        public override string StorageName
        {
            get { return "Policies"; }
        }

        /// <inheritdoc />
        public override IEnumerable<IStorable> Child
        {
            // Exposes the policies as children, so StorableBase's recursive Export writes each of
            // them into its own sub-container.
            get { return this.AsEnumerable<IStorable>(); }
        }

        /// <summary>Gets the collection of local policies</summary>
        public IEnumerable<LocalProductPolicy> Policies
        {
            get { return m_policies.Values; }
        }

        internal LocalProductPolicyCollection(IStorageFactory parentStorageFactory, CloudProduct product)
        {
            m_product = product;
            m_policies = new Dictionary<Guid, LocalProductPolicy>();

            SetParentStorageFactory(parentStorageFactory);
        }

        /// <summary>Adds new policies</summary>
        public void Add(IEnumerable<ProductPolicy> newPolicies)
        {
            // Same behavior as Update: an id that already exists is updated in place instead of
            // being rejected.
            AddOrUpdate(newPolicies);
        }

        /// <summary>Updates changed policies</summary>
        public void Update(IEnumerable<ProductPolicy> changedPolicies)
        {
            AddOrUpdate(changedPolicies);
        }

        /// <summary>Removes local policies with the given id's</summary>
        public void Remove(IEnumerable<ProductPolicyBasicInfo> removedPolicies)
        {
            // Ids not held locally are skipped. For each held policy, the policy first clears its
            // own container, then its sub-container is deleted from this collection's storage, and
            // only then is the entry removed.
            foreach (var policy in removedPolicies)
            {
                LocalProductPolicy localPolicy;
                if (!m_policies.TryGetValue(policy.Id, out localPolicy)) continue;
                localPolicy.Delete();

                using (IStorage storage = StorageFactory.Create(StorageAccess.ReadWrite))
                {
                    storage.DeleteSubStorage(localPolicy.StorageName);
                    storage.Commit();
                }

                m_policies.Remove(localPolicy.Id);
            }
        }

        public void RemoveAll()
        {
            foreach (var localPolicy in m_policies.Values)
            {
                localPolicy.Delete();

                using (IStorage storage = StorageFactory.Create(StorageAccess.ReadWrite))
                {
                    storage.DeleteSubStorage(localPolicy.StorageName);
                    storage.Commit();
                }
            }

            // Entries are cleared once after the loop, because removing them inside the foreach
            // over Values would break the enumeration.
            m_policies.Clear();
        }
        
        public override bool Import(IStorageFactory storageFactory, bool recursively)
        {
            using (IStorage storage = storageFactory.Create(StorageAccess.Read))
            {
                bool imported = ImportImpl(storage);

                // ImportImpl is not overridden here, so the base version returns false and a
                // non-recursive import reports that nothing was imported.
                if (!recursively)
                {
                    OnImported(false);

                    return imported;
                }

                List<Guid> notPresentedPolicies = new List<Guid>();

                foreach (var policy in m_policies.Values)
                {
                    IStorageFactory childStorageFactory = storageFactory.CreateSubStorageFactory(policy.StorageName);
                    // A failed load (an empty container or missing required values) marks the
                    // policy for removal and counts as a change.
                    if (!policy.Import(childStorageFactory))
                    {
                        notPresentedPolicies.Add(policy.Id);
                        imported = true;
                    }
                }

                foreach (var subStorageName in storage.GetSubStorageNames())
                {
                    Guid policyId;
                    // Only names in braced Guid form are treated as policies. Ids already in the
                    // dictionary are skipped, including ones that just failed and have not been
                    // removed yet.
                    if (!Guid.TryParseExact(subStorageName, "B", out policyId) || m_policies.ContainsKey(policyId))
                    {
                        continue;
                    }

                    IStorageFactory childStorageFactory = storageFactory.CreateSubStorageFactory(subStorageName);
                    LocalProductPolicy policy = new LocalProductPolicy(StorageFactory, policyId, m_product);
                    // A discovered policy is added only if all its stored values load. Otherwise
                    // its sub-container is ignored and left in storage.
                    if (policy.Import(childStorageFactory, true))
                    {
                        m_policies.Add(policyId, policy);
                        imported = true;
                    }
                }

                // Removal is deferred to this point, so the enumeration above is never modified
                // and failed ids are not re-read in the same pass.
                foreach (Guid policyId in notPresentedPolicies)
                {
                    m_policies.Remove(policyId);
                }

                OnImported(true);

                return imported;
            }
        }

        private void AddOrUpdate(IEnumerable<ProductPolicy> newPolicies)
        {
            foreach (var policy in newPolicies)
            {
                LocalProductPolicy dest;
                if (!m_policies.TryGetValue(policy.Id, out dest))
                {
                    // Registering the new policy before Update keeps it in the collection even if
                    // Update throws while decompressing or saving.
                    dest = new LocalProductPolicy(StorageFactory, policy.Id, m_product);
                    m_policies.Add(dest.Id, dest);
                }

                dest.Update(policy);
            }
        }

        /// <summary>
        /// Yields policies in dictionary order, not in LinkOrder order.
        /// </summary>
        public IEnumerator<LocalProductPolicy> GetEnumerator()
        {
            return m_policies.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
