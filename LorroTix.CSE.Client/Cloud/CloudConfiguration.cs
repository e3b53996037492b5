/*
 * Holds the client's cloud settings (computer groups, sync period, sync retry period and
 * update-check period) in a storage node named "Config" that has no children. The constructor
 * supplies defaults, and a synchronization result replaces the groups and both sync periods.
 * Import and Export store the groups as one semicolon-joined string and each period as whole
 * minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroTix.CSE.Client.Cloud.Interfaces;
using LorroTix.CSE.Client.Storage;
using LorroTix.DTO.Synchronization.Operations;

namespace LorroTix.CSE.Client.Cloud
{
	public class CloudConfiguration : StorableBase
	{
		#region IStorable implementation

		public override String StorageName
		{
			get
			{
				return "Config";
			}
		}

		public override IEnumerable<IStorable> Child
		{
			get
			{

				return Enumerable.Empty<IStorable>();
			}
		}
		#endregion //IStorable implementation
		
		#region Properties
		public List<CloudComputerGroup> Groups { get; private set; }
		public TimeSpan SyncPeriod { get; private set; }
		public TimeSpan SyncRetryPeriod { get; private set; }

		public TimeSpan CheckForUpdatesPeriod { get; private set; }
		#endregion

		#region constructors
		internal CloudConfiguration(IStorageFactory parentStorageFactory)
		{
			Groups = new List<CloudComputerGroup>();
			SyncPeriod = TimeSpan.FromMinutes(60);
			// Retry starts equal to the sync period, 60 minutes, until a sync or an import sets
			// it.
			SyncRetryPeriod = SyncPeriod;
			CheckForUpdatesPeriod = TimeSpan.FromHours(4);

			SetParentStorageFactory(parentStorageFactory);
		}
		#endregion

		#region Public methods
		internal void Sync(SynchronizationResult synchronizationResult)
		{
			// The list reference is replaced outright, and CheckForUpdatesPeriod keeps whatever
			// value it had.
			Groups = synchronizationResult.Configuration.Groups;
			SyncPeriod = synchronizationResult.Configuration.SyncPeriod;
			SyncRetryPeriod = synchronizationResult.Configuration.SyncRetryPeriod;
		}
		#endregion

		#region overrides

		protected override bool ImportImpl(IStorage storage)
		{
			base.ImportImpl(storage);
			String groupsString = storage.GetString("Groups");
			// A missing or empty value leaves the current Groups list untouched.
			if (!String.IsNullOrEmpty(groupsString))
			{
				// Empty pieces are dropped, so "A;;B;" gives groups A and B, each rebuilt with
				// only its Name.
				String[] groupNames = groupsString.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
				Groups.Clear();
				Groups.AddRange(groupNames.Select(gn => new CloudComputerGroup() {Name = gn}));
			}
			// A missing value falls back to 60 minutes for each period.
			SyncPeriod = TimeSpan.FromMinutes(storage.GetInt32("SyncPeriod") ?? 60);
			SyncRetryPeriod = TimeSpan.FromMinutes(storage.GetInt32("SyncRetryPeriod") ?? 60);

			return true;
		}

		protected override void ExportImpl(IStorage storage)
		{
			base.ExportImpl(storage);
			String groups = String.Join(";", Groups.Select(g=>g.Name));
			storage.SetString("Groups", groups);
			// Math.Round rounds to even by default, so 90 seconds (1.5 min) is stored as 2 and 150
			// seconds (2.5 min) is also stored as 2; sub-minute precision is lost.
			storage.SetInt32("SyncPeriod", (int)Math.Round(SyncPeriod.TotalMinutes));
			storage.SetInt32("SyncRetryPeriod", (int)Math.Round(SyncRetryPeriod.TotalMinutes));
		}
		#endregion
	}
}
