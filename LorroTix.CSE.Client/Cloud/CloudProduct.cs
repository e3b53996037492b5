/*
 * Models each product as a storable node that owns a license and a local policy collection, and
 * keeps the set of products keyed by Guid. During a sync, CloudProducts creates any product the
 * result names and imports its license XML. It then applies new, changed and removed policies
 * grouped by product, and drops products the result no longer lists, together with their stored
 * policies and substorage. Import rebuilds the set from substorages whose names parse as
 * brace-format Guids. MakeAppliedPoliciesSnapshot flattens the policies of validly licensed
 * products into one list ordered by LinkOrder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using LorroTix.DTO.Synchronization;
using LorroTix.DTO.Synchronization.Operations;
using LorroTix.CSE.Client.Cloud.Interfaces;
using LorroTix.CSE.Client.Cloud.Policies;
using System.Linq;
using LorroTix.CSE.Client.Storage;

namespace LorroTix.CSE.Client.Cloud
{
	[DebuggerDisplay("IsLicensed = {License.IsValid}")]
	public sealed class CloudProduct : StorableBase
	{
		#region Constants
		/// <summary>
		/// Value name under which a product's own storage keeps its display name.
		/// </summary>
		private const String ProductNameValueName = "(Product)";
		#endregion

		private readonly Guid m_uuid;
		private readonly CloudProductLicense m_license;
		private readonly LocalProductPolicyCollection m_localPolicies;

		#region Properties
		public Guid Uuid { get { return m_uuid; } }

		/// <summary>
		/// Setting Name saves at once through Save(false), while NameInternal sets the field
		/// without saving.
		/// </summary>
		public String Name { get
		{
			return NameInternal;
		} set
		{
			NameInternal = value;
			Save(false);
		}}

		private String m_name;

		internal String NameInternal
		{
			get
			{
				// In releases there will be only Name in (Product) value.
				if (String.IsNullOrEmpty(m_name))
				{
					// With no stored name, the Guid is shown in brace format with hyphens and
					// upper-cased.
					return m_uuid.ToString("B").ToUpper();
				}

				return m_name;
			}
			set
			{
				m_name = value;
			}
		}

		public CloudProductLicense License { get { return m_license; } }

		public LocalProductPolicyCollection Policies { get { return m_localPolicies; } }
		#endregion


		#region IStorable implementation

		public override String StorageName
		{
			get
			{
				// Each product's substorage is named by its Guid in brace format, the same form
				// CloudProducts.Import parses back with TryParseExact and "B".
				return m_uuid.ToString("B");
			}
		}

		public override IEnumerable<IStorable> Child
		{
			get
			{
				yield return License;
				yield return Policies;
			}
		}

		#endregion //IStorable implementation

		#region Constructors
		internal CloudProduct(IStorageFactory storageFactory, Guid uuid)
		{
			m_uuid = uuid;
			// The parent factory is set first because the license and policies below are handed
			// this product's StorageFactory.
			SetParentStorageFactory(storageFactory);
			m_license = new CloudProductLicense(StorageFactory, this);
			m_localPolicies = new LocalProductPolicyCollection(StorageFactory, this);
		}
		#endregion


		internal void SyncRemovedPolicies(IEnumerable<ProductPolicyBasicInfo> removedPolicies)
		{
			Policies.Remove(removedPolicies);
		}

		internal void SyncChangedPolicies(IEnumerable<ProductPolicy> changedPolicies)
		{
			Policies.Update(changedPolicies);
		}

		internal void SyncNewPolicies(IEnumerable<ProductPolicy> newPolicies)
		{
			Policies.Add(newPolicies);
		}

		#region overrides

		protected override bool ImportImpl(IStorage storage)
		{
			// Returns whether the name value was found; m_name is assigned through the out
			// parameter in either case.
			return storage.TryGetString(ProductNameValueName, out m_name);
		}

		protected override void ExportImpl(IStorage storage)
		{
			// An empty name is deleted from storage rather than saved, so NameInternal falls back
			// to the Guid form after a reload.
			if (!String.IsNullOrEmpty(m_name))
			{
				storage.SetString(ProductNameValueName, m_name);
			} else
			{
				storage.Delete(ProductNameValueName);
			}
		}
		#endregion
	}

	[DebuggerDisplay("IsEmpty = {!HasLicensed}")]
	public sealed class CloudProducts : StorableBase, IEnumerable<CloudProduct>
	{
		private readonly Dictionary<Guid, CloudProduct> m_products = new Dictionary<Guid, CloudProduct>();

		#region IStorable implementation

		public override String StorageName
		{
			get { return String.Empty; }
		}

		public override IEnumerable<IStorable> Child
		{

			get { return this; }
		}
		#endregion //IStorable implementation

		internal CloudProducts(IStorageFactory parentStorageFactory)
		{
			SetParentStorageFactory(parentStorageFactory);
		}

		public Boolean HasLicensed
		{
			// True when at least one product holds a valid license; an empty set gives false.
			get { return m_products.Values.Any(product=>product.License.IsValid); }
		}

		public CloudProduct this[Guid productUuid]
		{
			// Throws KeyNotFoundException for an unknown Guid; use TryGetProduct when absence is
			// expected.
			get { return m_products[productUuid]; }
		}

		public Boolean TryGetProduct(Guid productUuid, out CloudProduct product)
		{
			return m_products.TryGetValue(productUuid, out product);
		}


		internal void Sync(SynchronizationResult synchronizationResult)
		{
			
			foreach (ProductInformation cloudProduct in synchronizationResult.Products)
			{
				Guid productUuid = cloudProduct.Uuid;
				CloudProduct product;
				if (!m_products.TryGetValue(productUuid, out product))
				{
					product = new CloudProduct(StorageFactory, productUuid);
					m_products.Add(productUuid, product);
				}

				// A product whose license XML fails to import is taken out of the in-memory set.
				if (!product.License.TryImport(cloudProduct.License.LicenseXml,false))
				{
					// Remove invalid license
					m_products.Remove(productUuid);
				}
			}
			// Policy changes are applied new, then changed, then removed, and each step creates a
			// product for any ProductId not yet held.
			SyncNewPolicies(synchronizationResult.Policies.New);
			SyncChangedPolicies(synchronizationResult.Policies.Changed);
			SyncRemovedPolicies(synchronizationResult.Policies.Removed);
			var productsToRemove = new List<Guid>(m_products.Count);

			// Collects every product whose Guid is absent from the result's product list. The keys
			// are gathered first because the dictionary cannot change while it is being
			// enumerated.
			productsToRemove.AddRange(
				m_products.Where(product=>synchronizationResult.Products.All(p=>p.Uuid != product.Key))
					  .Select(product=>product.Key));

			foreach (Guid productUuid in productsToRemove)
			{
				// Its stored policies and substorage go too, or the next load would bring it back.
				CloudProduct product = m_products[productUuid];
				product.Policies.RemoveAll();
				using (IStorage storage = StorageFactory.Create(StorageAccess.ReadWrite))
				{
					// The substorage is deleted only when it exists, for example not for a product
					// created during this sync and never written.
					if (storage.GetSubStorageNames().Contains(product.StorageName))
						storage.DeleteSubStorage(product.StorageName);
				}
				m_products.Remove(productUuid);
			}
		}


		#region IO

		public override Boolean Import(IStorageFactory storageFactory, Boolean recursively)
		{
			using (IStorage storage = storageFactory.Create(StorageAccess.Read))
			{
				var result = ImportImpl(storage);
				if (!recursively) return result;
				// Products whose own import fails are listed here and removed after both loops,
				// because m_products is being enumerated in the first loop.
				var productToRemove = new List<Guid>();
				foreach (var product in m_products.Values)
				{
					IStorageFactory productStorageFactory = storageFactory.CreateSubStorageFactory(product.StorageName);
					if (!product.Import(productStorageFactory))
					{
						productToRemove.Add(product.Uuid);
						result = true;
					}
				}
				// We will try to import every subStorage name
				// If it could be represented as guid, we will try to import it as CloudProduct
				foreach (String subStorageName in storage.GetSubStorageNames())
				{
					Guid productUuid;
					// A substorage named by a brace-format Guid that is not yet held is loaded as
					// a new product; names in any other form are skipped.
					if (Guid.TryParseExact(subStorageName, "B", out productUuid) && !m_products.ContainsKey(productUuid))
					{
						IStorageFactory productStorageFactory = storageFactory.CreateSubStorageFactory(subStorageName);
						CloudProduct product = new CloudProduct(StorageFactory, productUuid);
						if (product.Import(productStorageFactory, true))
						{
							m_products.Add(productUuid, product);
							result = true;
						}
					}
				}

				foreach (Guid productUuid in productToRemove)
				{
					m_products.Remove(productUuid);
				}
				return result;
			}
		}

		public IEnumerator<CloudProduct> GetEnumerator()
		{
			return m_products.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		#endregion

		public List<ProductPolicyBasicInfo> MakeAppliedPoliciesSnapshot()
		{
			// Policies are collected across products and then ordered by LinkOrder; OrderBy is
			// stable, so equal LinkOrder values keep the order they were gathered in.
			var result = new List<ProductPolicyBasicInfo>();

			foreach (var product in m_products.Values)
			{
				// Products without a valid license contribute no policies to the snapshot.
				if (product.License != null && product.License.IsValid)
				{
					result.AddRange(product.Policies.Select(localPolicy => localPolicy.ExportBasicInfo()));
				}
			}

			// Sort all policies in ascending LinkOrder
			result = result.OrderBy(p => p.LinkOrder).ToList();

			return result;
		}

		private void SyncNewPolicies(List<ProductPolicy> newPolicies)
		{
			// Grouping by ProductId hands each product only its own policies in a single call.
			var groupedByProduct = newPolicies.GroupBy(productPolicy => productPolicy.ProductId);

			// sync policies for each CloudProduct
			foreach (var productPolicies in groupedByProduct)
			{
				CloudProduct cloudProduct;

				// create unknown product
				if (!m_products.TryGetValue(productPolicies.Key, out cloudProduct))
				{
					cloudProduct = new CloudProduct(StorageFactory, productPolicies.Key);
					m_products.Add(productPolicies.Key, cloudProduct);
				}

				// add-remove-update
				cloudProduct.SyncNewPolicies(productPolicies);
			}
		}

		private void SyncChangedPolicies(List<ProductPolicy> changedPolicies)
		{
			var groupedByProduct = changedPolicies.GroupBy(productPolicy=>productPolicy.ProductId);

			// sync policies for each CloudProduct
			foreach (var productPolicies in groupedByProduct)
			{
				CloudProduct cloudProduct;

				// create unknown product
				if (!m_products.TryGetValue(productPolicies.Key, out cloudProduct))
				{
					cloudProduct = new CloudProduct(StorageFactory, productPolicies.Key);
					m_products.Add(productPolicies.Key, cloudProduct);
				}
				
				// add-remove-update
				cloudProduct.SyncChangedPolicies(productPolicies);
			}
		}

		private void SyncRemovedPolicies(List<ProductPolicyBasicInfo> removedPolicies)
		{
			var groupedByProduct = removedPolicies.GroupBy(productPolicy => productPolicy.ProductId);

			// sync policies for each CloudProduct
			foreach (var productPolicies in groupedByProduct)
			{
				CloudProduct cloudProduct;

				// create unknown product
				if (!m_products.TryGetValue(productPolicies.Key, out cloudProduct))
				{
					cloudProduct = new CloudProduct(StorageFactory, productPolicies.Key);
					m_products.Add(productPolicies.Key, cloudProduct);
				}

				// add-remove-update
				cloudProduct.SyncRemovedPolicies(productPolicies);
			}
		}

		public void Clear()
		{
			// One read-write storage is opened for all deletions, and the in-memory dictionary
			// keeps its products.
			using (IStorage storage = StorageFactory.Create(StorageAccess.ReadWrite))
			{
				foreach (var product in m_products.Values)
				{
					// Clear policies from every product
					product.Policies.RemoveAll();
					// Delete product substorage
					storage.DeleteSubStorage(product.StorageName);
				}
			}
		}
	}
}
