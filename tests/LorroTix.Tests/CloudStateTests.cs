/*
 * Tests that synced cloud state is written to storage and read back. Each test creates a
 * TestStorage and writes through one object over its Factory. It then creates a fresh object over
 * the same factory, loads it and asserts what came back. Policy, Result and Compress build the
 * inputs. Each TestStorage is disposed when its test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using LorroTix.CSE.Client.Cloud;
using LorroTix.CSE.Client.Storage;
using LorroTix.DTO.Licensing;
using LorroTix.DTO.Serialization;
using LorroTix.DTO.Synchronization;
using LorroTix.DTO.Synchronization.Operations;
using Xunit;

namespace LorroTix.Tests
{
    public class CloudStateTests
    {
        private static readonly Guid s_productA = Guid.NewGuid();
        private static readonly Guid s_productB = Guid.NewGuid();

        /// <summary>
        /// Hash and LinkOrder both come from the first content byte, so content needs at least one
        /// byte. For example, content { 7 } gives link order 7, which the status report test looks
        /// for. Every policy gets the same Modified time, which the first test reads back.
        /// </summary>
        private static ProductPolicy Policy(Guid id, Guid productId, string description, byte[] content, bool compressed = false)
        {
            return new ProductPolicy
            {
                Id = id, ProductId = productId, Description = description, Content = content, IsContentCompressed = compressed,
                Hash = new byte[] { content[0] }, Modified = new DateTime(2026, 12, 1, 8, 0, 0), LinkOrder = content[0]
            };
        }

        /// <summary>
        /// Every product carries an empty licence XML. The configuration always has the groups
        /// Sales and Berlin in that order, a 90-minute sync period and a 15-minute retry period,
        /// which the configuration and report tests assert.
        /// </summary>
        private static SynchronizationResult Result(Guid[] products, List<ProductPolicy> added, List<ProductPolicy> changed, List<ProductPolicyBasicInfo> removed)
        {
            return new SynchronizationResult
            {
                Products = products.Select(id => new ProductInformation { Uuid = id, License = new ProductLicenseInformation { LicenseXml = "" } }).ToList(),
                Policies = new ProductPolicyChanges { New = added, Changed = changed, Removed = removed },
                Configuration = new CloudComputerConfiguration
                {
                    Groups = new List<CloudComputerGroup> { new CloudComputerGroup { Name = "Sales" }, new CloudComputerGroup { Name = "Berlin" } },
                    SyncPeriod = TimeSpan.FromMinutes(90), SyncRetryPeriod = TimeSpan.FromMinutes(15)
                }
            };
        }

        private static byte[] Compress(byte[] data)
        {
            using (var stream = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so that its last block and footer are
                // in the buffer.
                using (var gzip = new GZipStream(stream, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return stream.ToArray();
            }
        }

        [Fact]
        public void SyncedProductsAndPoliciesAreSavedAndLoadedBack()
        {
            using (var storage = new TestStorage())
            {
                Guid kept = Guid.NewGuid(), changed = Guid.NewGuid(), removed = Guid.NewGuid(), ofDroppedProduct = Guid.NewGuid();
                var products = new CloudProducts(storage.Factory);
                // The first sync adds four policies: three of product A and one of product B.
                products.Sync(Result(new[] { s_productA, s_productB },
                    new List<ProductPolicy>
                    {
                        Policy(kept, s_productA, "Kept", new byte[] { 1 }),
                        Policy(changed, s_productA, "Before", new byte[] { 2 }),
                        Policy(removed, s_productA, "Removed", new byte[] { 3 }),
                        Policy(ofDroppedProduct, s_productB, "Of B", new byte[] { 4 }),
                    },
                    new List<ProductPolicy>(), new List<ProductPolicyBasicInfo>()));
                products.Save();

                // The second sync lists only product A. It replaces 'changed' with gzipped bytes {
                // 5, 6 } marked as compressed and removes 'removed'. 'kept' is not mentioned, and
                // product B's policy is expected to go with product B.
                products.Sync(Result(new[] { s_productA },
                    new List<ProductPolicy>(),
                    new List<ProductPolicy> { Policy(changed, s_productA, "After", Compress(new byte[] { 5, 6 }), true) },
                    new List<ProductPolicyBasicInfo> { new ProductPolicyBasicInfo { Id = removed, ProductId = s_productA } }));
                products.Save();

                var loaded = new CloudProducts(storage.Factory);
                loaded.Load();

                Assert.Equal(new[] { s_productA }, loaded.Select(product => product.Uuid));
                // Sorting by description puts "After" before "Kept", so policies[0] is the changed
                // policy, whose file is expected to hold the decompressed bytes.
                var policies = loaded[s_productA].Policies.OrderBy(policy => policy.Description).ToList();
                Assert.Equal(new[] { "After", "Kept" }, policies.Select(policy => policy.Description));
                Assert.Equal(new byte[] { 5, 6 }, File.ReadAllBytes(policies[0].PolicyFileName));
                Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), policies[0].LastModifiedDateTime);
            }
        }

        [Fact]
        public void BlobNamedWithASubfolderIsStored()
        {
            using (var storage = new TestStorage())
            using (IStorage blobs = storage.Factory.Create(StorageAccess.ReadWrite))
            {
                // The blob is named with a subfolder, and the test reads it back by its bare file
                // name and the path that SetBlob returned.
                string path = blobs.SetBlob(Path.Combine("Policies", "policy.xml"), new byte[] { 1, 2 });
                Assert.Equal(new byte[] { 1, 2 }, blobs.GetBlob("policy.xml", path));
            }
        }

        [Fact]
        public void DeferredUpdatesAreSavedEachUnderItsOwnId()
        {
            using (var storage = new TestStorage())
            {
                // Updates are saved through a sub-storage factory named "Updates" but loaded
                // through the parent factory, and the test expects both to be found.
                var updatesFactory = storage.Factory.CreateSubStorageFactory("Updates");
                foreach (string name in new[] { "First", "Second" })
                {
                    new DeferredProductUpdate(updatesFactory, new UpdatedProductRecord
                    {
                        Id = Guid.NewGuid(), Name = name, Version = new Version(1, 2),
                        DownloadUri = new Uri(Path.Combine(Path.GetTempPath(), name + ".msi")).AbsoluteUri
                    }).Save();
                }

                var loaded = new DeferredProductUpdates(storage.Factory);
                loaded.Load();

                // Names are sorted before the comparison, so the test does not depend on load
                // order.
                Assert.Equal(new[] { "First", "Second" }, loaded.Select(update => update.Name).OrderBy(name => name));
            }
        }

        [Fact]
        public void ConfigurationIsSavedAndLoadedBack()
        {
            using (var storage = new TestStorage())
            {
                var configuration = new CloudConfiguration(storage.Factory);
                // No products and null policy lists are passed; only the configuration is read
                // back and checked.
                configuration.Sync(Result(new Guid[0], null, null, null));
                configuration.Save();

                var loaded = new CloudConfiguration(storage.Factory);
                loaded.Load();

                Assert.Equal(new[] { "Sales", "Berlin" }, loaded.Groups.Select(group => group.Name));
                Assert.Equal(TimeSpan.FromMinutes(90), loaded.SyncPeriod);
                Assert.Equal(TimeSpan.FromMinutes(15), loaded.SyncRetryPeriod);
            }
        }

        [Fact]
        public void LicenceNotSignedByTheCloudIsRefused()
        {
            using (var storage = new TestStorage())
            {
                var product = new CloudProduct(storage.Factory, s_productA);
                // The licence is signed with a 1024-bit DSA key generated here. The test expects
                // TryImport to refuse it and the licence to stay not valid.
                string licence = new ComputerLicenseSerializer(new DSACryptoServiceProvider(1024).ExportParameters(true)).Serialize(new ComputerLicenseTerms
                {
                    ProductId = s_productA, Type = LicenseType.Paid, Status = LicenseStatus.Acquired, TimeZoneId = "UTC",
                    StartDate = DateTime.Today.AddDays(-1), ExpiryDate = DateTime.Today.AddDays(10), NeverCheckIn = true
                });

                Assert.False(product.License.TryImport(licence, false));
                Assert.False(product.License.IsValid);
            }
        }

        [Fact]
        public void StatusReportShowsStoredProductsPoliciesAndGroups()
        {
            using (var storage = new TestStorage())
            {
                var computer = new Computer(storage.Factory);
                // One result feeds both the configuration and the products, and a single Save on
                // the computer stores them for the fresh Computer to load.
                var result = Result(new[] { s_productA }, new List<ProductPolicy> { Policy(Guid.NewGuid(), s_productA, "Firewall rules", new byte[] { 7 }) },
                    new List<ProductPolicy>(), new List<ProductPolicyBasicInfo>());
                computer.CloudConfiguration.Sync(result);
                computer.Products.Sync(result);
                computer.Save();

                var loaded = new Computer(storage.Factory);
                loaded.Load();
                var report = new StringWriter();
                loaded.WriteStatusReport(report, false, "Got products:");

                string text = report.ToString();
                Assert.StartsWith("Got products:", text);
                // The product id is expected in the braced "B" GUID format. Result gives every
                // product an empty licence XML, and the report is expected to show the licence as
                // not valid.
                Assert.Contains(s_productA.ToString("B"), text);
                Assert.Contains("Licence: not valid", text);
                // Link order 7 comes from the first content byte { 7 }. The groups are expected in
                // the order Result lists them.
                Assert.Contains("Policy: Firewall rules (link order 7", text);
                Assert.Contains("Groups: Sales, Berlin", text);
            }
        }
    }
}
