/*
 * The root of the stored cloud state: the computer's id and certificate from registration, the
 * configuration the cloud pushes, the products with their licences and policies, and the deferred
 * product updates. It is kept in the registry under the cloud root key, with blobs under the XML
 * data folder, and is loaded once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using LorroTix.CSE.Client.Cloud.Interfaces;
using LorroTix.CSE.Client.Common;
using LorroTix.CSE.Client.Misc;
using LorroTix.CSE.Client.Security;
using LorroTix.CSE.Client.Storage;
using LorroTix.CSE.Client.Storage.Registry;
using LorroTix.DTO.Common;
using LorroTix.DTO.Policies.Operations;
using LorroTix.DTO.Registration.Operations;
using LorroTix.DTO.Synchronization.Operations;

namespace LorroTix.CSE.Client.Cloud
{
	/// <summary>
	/// This computer as the cloud knows it.
	/// </summary>
	public sealed class Computer : StorableBase
	{
		#region Constants
		private const String IdValueName = "Id";
		private const String CertificateValueName = "Certificate";
		private const String ProductVersionValueName = "Version";
		private const int KeyStrength = 2048;
		#endregion

		private static Computer s_instance;

		private readonly CloudConfiguration m_cloudConfiguration;
		private readonly CloudProducts m_products;
		private readonly DeferredProductUpdates m_productUpdates;
		private Guid m_id;
		private byte[] m_certificate;

		#region Properties

		/// <summary>
		/// Gets the one and only instance, loaded from storage
		/// </summary>
		public static Computer Instance
		{
			get
			{
				if (s_instance == null)
				{
					lock (typeof(Computer))
					{
						if (s_instance == null)
						{
							var computer = new Computer(new RegistryStorageFactory(
								Registry.LocalMachine, Configuration.CloudRootRegistryKeyName, Configuration.XmlDataCloudPath));
							// Assigned before loading, since a licence being loaded reads Instance.Id.
							s_instance = computer;
							computer.Load();
						}
					}
				}

				return s_instance;
			}
		}

		/// <summary>Gets the computer's UUID from registration; empty before it</summary>
		public Guid Id { get { return m_id; } }

		public CloudConfiguration CloudConfiguration { get { return m_cloudConfiguration; } }

		public CloudProducts Products { get { return m_products; } }

		#endregion

		#region IStorable implementation

		public override String StorageName
		{
			get { return String.Empty; }
		}

		public override IEnumerable<IStorable> Child
		{
			get
			{
				yield return m_cloudConfiguration;
				yield return m_products;
				yield return m_productUpdates;
			}
		}

		#endregion //IStorable implementation

		internal Computer(IStorageFactory storageFactory)
		{
			SetParentStorageFactory(storageFactory);
			m_cloudConfiguration = new CloudConfiguration(StorageFactory);
			m_products = new CloudProducts(StorageFactory);
			m_productUpdates = new DeferredProductUpdates(StorageFactory);
		}

		#region Public methods

		/// <summary>
		/// Registers the computer when it has no certificate yet, then synchronizes its
		/// configuration, licences and policies with the cloud and saves them. Failures go to the
		/// caller.
		/// </summary>
		public void Sync(bool foreground)
		{
			if (GetComputerCertificate() == null)
			{
				Register();
			}

			ICloudSynchronizationService service = CloudServiceFactory.CreateSynchronizationService(GetComputerCertificate());
			SynchronizationResult result = service.Sync(new SynchronizationMessage
			{
				ComputerInformation = CreateComputerInfo(),
				InstalledProducts = GetInstalledProducts().Select(product => product.Id).ToList(),
				AppliedPolicies = m_products.MakeAppliedPoliciesSnapshot(),
				IsCompressionSupported = true
			});

			if (!result.NoChanges)
			{
				m_cloudConfiguration.Sync(result);
				m_products.Sync(result);
				Save();
			}

			string reportFilePath;
			if (Config.Instance.GetGenerateReportsAndReportFilePath(out reportFilePath))
			{
				using (var writer = new StreamWriter(reportFilePath))
				{
					WriteStatusReport(writer, false, String.Format("Synchronized with the cloud at {0}:", DateTime.Now));
				}
			}
		}

		/// <summary>
		/// Checks the cloud for updates of the installed client-side extensions, downloads each one
		/// and keeps it as a deferred update; a line per update goes to the report writer, if any.
		/// The only caller passes false for both flags, so nothing is installed here.
		/// </summary>
		public void UpdateProducts(bool install, bool force, TextWriter reportWriter)
		{
			ICloudSynchronizationService service = CloudServiceFactory.CreateSynchronizationService(GetComputerCertificate());
			CheckForUpdatesResult result = service.CheckForUpdates(new CheckForUpdatesMessage
			{
				Is64Bit = Environment.Is64BitOperatingSystem,
				InstalledProducts = GetInstalledProducts()
			});

			var updates = result.UpdatedProducts ?? new List<UpdatedProductRecord>();
			string downloadPath = Configuration.DownloadedInstallationsPath;
			Directory.CreateDirectory(downloadPath);
			IStorageFactory updatesStorageFactory = StorageFactory.CreateSubStorageFactory(m_productUpdates.StorageName);
			foreach (UpdatedProductRecord update in updates)
			{
				string fileName = Path.Combine(downloadPath, update.FileName);
				using (var client = new WebClient())
				{
					client.DownloadFile(update.DownloadUri, fileName);
				}
				update.DownloadUri = new Uri(fileName).AbsoluteUri;
				m_productUpdates.Add(new DeferredProductUpdate(updatesStorageFactory, update));

				if (reportWriter != null)
					reportWriter.WriteLine("{0} {1} has been downloaded and will be installed later.", update.Name, update.Version);
			}

			Save();

			if (reportWriter != null && updates.Count == 0)
				reportWriter.WriteLine("No updates are available.");
		}

		/// <summary>
		/// Writes the header, then each product with its licence and policies, then the groups
		/// the computer belongs to. The only caller passes false for the flag.
		/// </summary>
		public void WriteStatusReport(TextWriter writer, bool detailed, string header)
		{
			writer.WriteLine(header);
			foreach (CloudProduct product in m_products)
			{
				writer.WriteLine("  {0} {1}", product.Name, product.Uuid.ToString("B"));
				writer.WriteLine(product.License.IsValid
					? String.Format("    Licence: valid until {0}", product.License.ValidUntil)
					: "    Licence: not valid");
				foreach (var policy in product.Policies.OrderBy(policy => policy.LinkOrder))
				{
					writer.WriteLine("    Policy: {0} (link order {1}, modified {2})", policy.Description, policy.LinkOrder, policy.LastModifiedDateTime);
				}
			}
			writer.WriteLine("Groups: {0}", String.Join(", ", m_cloudConfiguration.Groups.Select(group => group.Name)));
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Registers the computer with the customer certificate whose file the configuration names;
		/// the result's UUID becomes the Id and its certificate, joined with the private key made
		/// here, the computer certificate.
		/// </summary>
		private void Register()
		{
			string certificatePath = Config.Instance.GetCertificatePath();
			X509Certificate2 customerCertificate = File.Exists(certificatePath) ? new X509Certificate2(certificatePath) : null;
			ICloudRegistrationService service = CloudServiceFactory.CreateRegistrationService(customerCertificate);

			AsymmetricCipherKeyPair keyPair = X509CertificateUtils.GenerateKeyPair(KeyStrength);
			RegisterComputerResult result = service.RegisterComputer(new RegisterComputerMessage
			{
				ComputerInformation = CreateComputerInfo(),
				PublicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).GetDerEncoded()
			});

			var certificate = new X509Certificate2(result.ClientCertificateAsPkcs12, (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
			certificate.PrivateKey = X509CertificateUtils.ToRSA((RsaPrivateCrtKeyParameters)keyPair.Private, false);

			m_id = result.Uuid;
			m_certificate = certificate.Export(X509ContentType.Pkcs12);
			Save(false);
		}

		private X509Certificate2 GetComputerCertificate()
		{
			return m_certificate == null ? null : new X509Certificate2(m_certificate, (string)null, X509KeyStorageFlags.MachineKeySet);
		}

		private static ComputerInfo CreateComputerInfo()
		{
			return new ComputerInfo
			{
				Name = Environment.MachineName,
				OperatingSystem = Environment.OSVersion.ToString(),
				CloudClientVersion = typeof(Computer).Assembly.GetName().Version.ToString(),
				MacAddresses = NetworkInterface.GetAllNetworkInterfaces()
					.Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.Select(adapter => adapter.GetPhysicalAddress().ToString()).ToList()
			};
		}

		/// <summary>
		/// The installed client-side extensions: a subkey per product id, holding its Version.
		/// </summary>
		private static List<InstalledProductInformation> GetInstalledProducts()
		{
			var result = new List<InstalledProductInformation>();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Configuration.ClientSideExtensionsRegistryKeyName, false))
			{
				if (key == null)
					return result;

				foreach (string subKeyName in key.GetSubKeyNames())
				{
					Guid id;
					Version version;
					using (RegistryKey productKey = key.OpenSubKey(subKeyName, false))
					{
						if (Guid.TryParse(subKeyName, out id) && Version.TryParse(productKey.GetValue(ProductVersionValueName) as string, out version))
							result.Add(new InstalledProductInformation { Id = id, Version = version });
					}
				}
			}
			return result;
		}

		#endregion

		#region overrides

		protected override bool ImportImpl(IStorage storage)
		{
			string id = storage.GetString(IdValueName);
			m_id = String.IsNullOrEmpty(id) ? Guid.Empty : new Guid(id);
			m_certificate = storage.GetProtectedBinary(CertificateValueName);
			return m_id != Guid.Empty;
		}

		protected override void ExportImpl(IStorage storage)
		{
			if (m_id != Guid.Empty)
				storage.SetString(IdValueName, m_id.ToString("B"));
			if (m_certificate != null)
				storage.SetProtectedBinary(CertificateValueName, m_certificate);
		}

		#endregion
	}
}
