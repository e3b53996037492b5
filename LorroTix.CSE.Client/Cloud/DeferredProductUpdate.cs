/*
 * Records pending product updates (id, name, version and local file path), each in its own
 * substorage named by the id in brace format, gathered under a container stored as "Updates". A
 * record is built from an UpdatedProductRecord whose download URI must be a file URI. It is turned
 * back into one that carries only the file name plus a rebuilt file URI. The container is a
 * Guid-keyed collection whose Import loads brace-Guid substorages and whose Export also deletes
 * substorages whose ids it no longer holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LorroTix.DTO.Synchronization.Operations;
using LorroTix.CSE.Client.Cloud.Interfaces;
using System.Linq;
using LorroTix.CSE.Client.Storage;

namespace LorroTix.CSE.Client.Cloud
{
#pragma warning disable 1591
	internal class DeferredProductUpdate : StorableBase
	{
		#region Properties
		internal Guid Id { get; private set; }
		internal String Name { get; private set; }
		internal Version Version { get; private set; }
		internal String FileName { get; private set; }
		#endregion
		#region IStorable implementation

		public override String StorageName
		{
			get { return Id.ToString("B"); }
		}

		public override IEnumerable<IStorable> Child
		{
			get
			{
				return Enumerable.Empty<IStorable>();
			}
		}
		#endregion //IStorable implementation
		/// <summary>
		/// Used when loading from storage; every property stays unset until ImportImpl fills it.
		/// </summary>
		internal DeferredProductUpdate(IStorageFactory storageFactory)
		{
			SetParentStorageFactory(storageFactory);
		}

		internal DeferredProductUpdate(IStorageFactory storageFactory, UpdatedProductRecord productRecord)
		{
			// The storage is named after the Id, so the Id is set first.
			Id = productRecord.Id;
			SetParentStorageFactory(storageFactory);
			Name = productRecord.Name;
			Version = productRecord.Version;

			// Throws if DownloadUri is not an absolute URI, and a non-file scheme such as http is
			// rejected just below.
			var downloadUri = new Uri(productRecord.DownloadUri);
			if (!downloadUri.IsFile)
			{
				throw new ArgumentException("productRecord.DownloadUri must be a file!");
			}
			FileName = downloadUri.LocalPath;
		}

		internal UpdatedProductRecord CreateUpdatedProductRecord()
		{
			UpdatedProductRecord record = new UpdatedProductRecord()
			{
				Id = this.Id,
				Name = this.Name,
				Version = this.Version,
				FileName = Path.GetFileName(FileName), // FileName at other end may have different path
				DownloadUri = new Uri(FileName).AbsoluteUri
			};
			return record;
		}

		protected override bool ImportImpl(IStorage storage)
		{
			// The Guid and Version parses throw on a malformed value rather than making ImportImpl
			// return false.
			Id = new Guid(storage.GetString("Id"));
			Name = storage.GetString("Name");
			Version = new Version(storage.GetString("Version"));
			FileName = storage.GetString("FileName");
			return true;
		}

		protected override void ExportImpl(IStorage storage)
		{
			// Id is written in brace format, which the Guid constructor in ImportImpl accepts
			// back.
			storage.SetString("Id", Id.ToString("B"));
			storage.SetString("Name", Name);
			storage.SetString("Version", Version.ToString());
			storage.SetString("FileName", FileName);
		}
	}
#pragma warning restore 1591

	/// <summary>
	/// Container for deferred updates  
	/// The only purpose is saving product updates as independent storables
	/// </summary>
	internal class DeferredProductUpdates : StorableBase, ICollection<DeferredProductUpdate>
	{
		#region Privates
		/// <summary>
		/// Keyed by update Id, so only one pending update is kept per id.
		/// </summary>
		private readonly Dictionary<Guid, DeferredProductUpdate> m_productUpdates;
		#endregion
		#region IStorable implementation

		public override String StorageName {
			get { return "Updates"; }
		}

		public override IEnumerable<IStorable> Child
		{

			get { return m_productUpdates.Values; }
		}
		#endregion //IStorable implementation

		internal DeferredProductUpdates(IStorageFactory storageFactory)
		{
			SetParentStorageFactory(storageFactory);
			m_productUpdates = new Dictionary<Guid, DeferredProductUpdate>();
		}

		#region IO

		public override Boolean Import(IStorageFactory storageFactory, Boolean recursively)
		{
			using (IStorage storage = storageFactory.Create(StorageAccess.Read))
			{
				var result = ImportImpl(storage);
				// Same two-pass scheme as the product set: reload the entries already held, then
				// pick up brace-Guid substorages not yet held, and remove failed entries last.
				if (!recursively) return result;
				var productToRemove = new List<Guid>();
				foreach (var productUpdate in m_productUpdates.Values)
				{
					IStorageFactory productStorageFactory = storageFactory.CreateSubStorageFactory(productUpdate.StorageName);
					if (!productUpdate.Import(productStorageFactory))
					{
						productToRemove.Add(productUpdate.Id);
						result = true;
					}
				}
				// We will try to import every subStorage name
				// If it could be represented as guid, we will try to import it as DeferredProductUpdate
				foreach (String subStorageName in storage.GetSubStorageNames())
				{
					Guid productId;
					if (Guid.TryParseExact(subStorageName, "B", out productId) && !m_productUpdates.ContainsKey(productId))
					{
						IStorageFactory productStorageFactory = storageFactory.CreateSubStorageFactory(subStorageName);
						DeferredProductUpdate product = new DeferredProductUpdate(StorageFactory);
						if (product.Import(productStorageFactory, true))
						{
							m_productUpdates.Add(productId, product);
							result = true;
						}
					}
				}

				foreach (Guid productId in productToRemove)
				{
					m_productUpdates.Remove(productId);
				}
				return result;
			}
		}

		public override void Export(IStorageFactory storageFactory, Boolean recursively)
		{
			using (IStorage storage = storageFactory.Create(StorageAccess.ReadWrite))
			{
				ExportImpl(storage);
				// Own values are committed before the child pass opens a second storage.
				storage.Commit();
			}
			if (recursively)
			{
				using (IStorage storage = storageFactory.Create(StorageAccess.ReadWrite))
				{
					
					// Delete non-existing subStorages
					foreach (String subStorageName in storage.GetSubStorageNames())
					{
						// Each substorage name is parsed as a Guid, and any whose Guid is no
						// longer held is deleted before the children export.
						Guid productId = new Guid(subStorageName);
						if (!m_productUpdates.ContainsKey(productId))
						{
							// It doesn't exist anymore
							storage.DeleteSubStorage(subStorageName);
						}
					}
				}
				// Each held update then writes into its own substorage, named by its brace-format
				// Id.
				foreach (IStorable product in Child)
				{
					IStorageFactory productStorageFactory = storageFactory.CreateSubStorageFactory(product.StorageName);
					product.Export(productStorageFactory, true);
				}

			}
			// Runs after both passes, whether or not the export was recursive.
			OnExported(recursively);
		}
		#endregion
		#region ICollection

		public bool IsReadOnly {get { return false; }}

		public int Count { get { return m_productUpdates.Count; } }

		public void Add(DeferredProductUpdate item)
		{
			// Adding an update whose Id is already held replaces the earlier one instead of
			// throwing.
			m_productUpdates[item.Id] = item;
		}

		public void Clear()
		{
			m_productUpdates.Clear();
		}

		public Boolean Contains(Guid productId)
		{
			return m_productUpdates.ContainsKey(productId);
		}

		public bool Contains(DeferredProductUpdate item)
		{
			return m_productUpdates.ContainsKey(item.Id);
		}

		public void CopyTo(DeferredProductUpdate[] array, Int32 arrayIndex)
		{
			// Copies in dictionary value order and throws if the array lacks room from arrayIndex
			// on.
			m_productUpdates.Values.CopyTo(array, arrayIndex);
		}

		public Boolean Remove(DeferredProductUpdate item)
		{
			return m_productUpdates.Remove(item.Id);
		}

		public IEnumerator<DeferredProductUpdate> GetEnumerator()
		{
			return m_productUpdates.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		#endregion
	}
}
