/*
 * Supplies the cloud client's settings: registry key names and data folders expanded through
 * OemFramework, certificate lookup across several stores, and the WCF endpoints the proxy connects
 * to. Key names are computed once and cached in static fields. Paths combine OEM token expansion
 * with environment-variable expansion. GetServiceEndpoints builds HTTPS and HTTP endpoints, each
 * with and without a pinned server certificate, and orders them by the current UTC date;
 * CloudServiceProxy turns that list into channel factories tried in order. The endpoint builders
 * catch every error and return null, so a failed candidate is simply left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using LorneRen.OemFrameworkNET;
using LorroTix.CSE.Client.Common;
using LorroTix.CSE.Client.Misc;
using LorroTix.CSE.Client.Security;
using LorroTix.Core.Extensions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;

namespace LorroTix.CSE.Client.Common
{
    public class Configuration
    {
        /// <summary>
        /// Cached expansions for the two registry key properties; null or empty means not yet
        /// computed.
        /// </summary>
        private static string s_cloudRootRegistryKeyName;
        private static string s_clientSideExtensionsRegistryKeyName;
        /// <summary>
        /// Set through CloudLicensingDllPath; null or empty means the default file name is used.
        /// </summary>
        private static string s_customCloudLicensingDllPath;

        /**************************************************/
        /********     Configurable Properties      ********/
        /**************************************************/

        public static System.Security.Cryptography.DSAParameters GetDsaParameters()
        {
            byte[] g = new byte[128];
            byte[] p = new byte[128];
            byte[] q = new byte[20];
            byte[] y = new byte[128];


            return new System.Security.Cryptography.DSAParameters
                       {
                            G = g,
                            P = p,
                            Q = q,
                            Y = y
                       };
        }

        /// <summary>
        /// Setting null or an empty string restores the default, because the getter treats both as
        /// unset.
        /// </summary>
        public static string CloudLicensingDllPath
        {
            get
            {
                if (!string.IsNullOrEmpty(s_customCloudLicensingDllPath))
                {
                    return s_customCloudLicensingDllPath;
                }
                
                return "LorroTix.Licensing.dll";
            }

            set { s_customCloudLicensingDllPath = value; }
        }

        public static string CloudRootRegistryKeyName
        {
            get
            {
                // Double-checked lazy initialization: the unlocked test skips the lock once a
                // value is cached, and the test inside the lock stops two threads from expanding
                // at once. Both key properties lock typeof(Configuration), so they also exclude
                // each other. If the expansion yields an empty string, it is repeated on every
                // call.
                if (string.IsNullOrEmpty(s_cloudRootRegistryKeyName))
                {
                    lock (typeof(Configuration))
                    {
                        if (string.IsNullOrEmpty(s_cloudRootRegistryKeyName))
                        {
                            // The $(...) token is resolved by OemFramework into a path relative to
                            // a hive root; the callers here open it under LocalMachine.
                            string rootPath = @"Software\$(OEM/CSE/Cloud/RegistryRootPath)";
                            s_cloudRootRegistryKeyName = OemFramework.Instance.ExpandString(rootPath);
                        }
                    }
                }

                return s_cloudRootRegistryKeyName;
            }
        }

        public static string ClientSideExtensionsRegistryKeyName
        {
            get
            {
                if (string.IsNullOrEmpty(s_clientSideExtensionsRegistryKeyName))
                {
                    lock (typeof(Configuration))
                    {
                        if (string.IsNullOrEmpty(s_clientSideExtensionsRegistryKeyName))
                        {
                            string rootPath = @"Software\$(OEM/CSE/ClientSideExtensionsRegistryPath)";
                            s_clientSideExtensionsRegistryKeyName = OemFramework.Instance.ExpandString(rootPath);
                        }
                    }
                }

                return s_clientSideExtensionsRegistryKeyName;
            }
        }


        /// <summary>
        /// True for Windows NT major version 6 or above; for example, version 5.1 gives false and
        /// 6.1 gives true.
        /// </summary>
        public static bool IsWinVistaOrHigher()
        {
            OperatingSystem os = Environment.OSVersion;
            return (os.Platform == PlatformID.Win32NT) && (os.Version.Major >= 6); 
        }

        public static string DownloadedInstallationsPath
        {
            get
            {
                // OEM tokens are expanded first and environment variables second, so a %...%
                // reference inside the OEM subfolder setting is expanded too. Older systems use
                // the All Users profile's Application Data folder instead of %programdata%.
                if (IsWinVistaOrHigher())
                {
                    return Environment.ExpandEnvironmentVariables(OemFramework.Instance.ExpandString(@"%programdata%\$(OEM/CSE/Cloud/DownloadedInstallationsSubfolderPath)")); 
                }

                return Environment.ExpandEnvironmentVariables(OemFramework.Instance.ExpandString(@"%AllUsersProfile%\Application Data\$(OEM/CSE/Cloud/DownloadedInstallationsSubfolderPath)")); 
            }
        }

        

        //Data
        public static string XmlDataCloudPath
        {
            get
            {
                // Same folder choice as DownloadedInstallationsPath, with a fixed Cloud subfolder
                // under the OEM XML data folder.
                if(Configuration.IsWinVistaOrHigher())
                {
                    return Environment.ExpandEnvironmentVariables(OemFramework.Instance.ExpandString(@"%programdata%\$(OEM/CSE/XmlDataSubfolderPath)\Cloud"));
                }

                return Environment.ExpandEnvironmentVariables(OemFramework.Instance.ExpandString(@"%AllUsersProfile%\Application Data\$(OEM/CSE/XmlDataSubfolderPath)\Cloud"));
            }
        }



        /// <summary>
        /// CreateSubKey opens the certificate key under the cloud root for writing, creating it if
        /// missing, even when readOnly is true. A null key from CreateSubKey makes this return
        /// null.
        /// </summary>
        internal static X509Store OpenCloudCertStore(StoreName storeName, bool readOnly)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(string.Format(@"{0}\Certificates\{1}", CloudRootRegistryKeyName, X509ServiceStore.StoreNameToString(storeName))))
            {
                if (regKey == null)
                {
                    return null;
                }

                return X509RegStore.FromRegistryKey(regKey, readOnly);
            }
        }



        /// <summary>
        /// Looks up a certificate kept in OEM preferences under a name built from the thumbprint.
        /// Returns null when no such stream exists; otherwise builds the certificate from all of
        /// the stream's bytes.
        /// </summary>
        private static X509Certificate2 FindServerCertificate(string thumbprint)
        {
            string certificateLocation = string.Format("OEM/CSE/Cloud/ServerCertificate-{0}", thumbprint);
            byte[] certData;
            using (Stream stream = OemFramework.Preferences.GetStream(certificateLocation))
            {
                if (stream == null)
                {
                    return null;
                }
                certData = stream.ReadAllBytes();
            }
            return new X509Certificate2(certData);
        }

        /// <summary>
        /// Search order: OEM preferences, the registry service store, the same store again after
        /// copying in a fixed machine key's entries, then the current user's and the local
        /// machine's stores for storeName. The first match wins and null means none. A preferences
        /// hit is returned without applying hasPrivateKey; the store searches pass it to
        /// FindByThumbprint.
        /// </summary>
        internal static X509Certificate2 FindCertificate(StoreName storeName, string thumbprint, bool? hasPrivateKey = null)
        {
            X509Certificate2 serverCertEmbedded = FindServerCertificate(thumbprint);
            if (serverCertEmbedded != null)
            {
                return serverCertEmbedded;
            }

            X509Store x509Store;
            X509Certificate2 result;
            // CreateSubKey creates the service store key if it is absent, so a lookup can leave a
            // new empty key behind.
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(string.Format(@"{0}\Certificates\{1}", CloudRootRegistryKeyName, X509ServiceStore.StoreNameToString(storeName))))
            {
                if (regKey == null)
                {
                    return null;
                }

                // 1. Search in "service" store:
                x509Store = X509RegStore.FromRegistryKey(regKey, true);

                result = x509Store.Certificates.FindByThumbprint(thumbprint, hasPrivateKey);
                if (result != null)
                {
                    return result;
                }

                x509Store.Close();

                // 2. Copy all certificates from regular "My" store to our "service" store:
                using (RegistryKey myStoreKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography\Services\DalriLix\SystemCertificates\My"))
                {
                    // Runs only after a miss in the service store. The source key also comes from
                    // CreateSubKey, so it is created empty when missing rather than being null.
                    myStoreKey.CopyTo(regKey);
                }

                // 3. Try to find certificate once again:
                x509Store = X509RegStore.FromRegistryKey(regKey, true);

                result = x509Store.Certificates.FindByThumbprint(thumbprint, hasPrivateKey);
                if (result != null)
                {
                    return result;
                }

                x509Store.Close();
            }


            // If certificate can't be found in our "service" store - try to search in the local user store:
            x509Store = new X509Store(storeName, StoreLocation.CurrentUser);
            // The x509Store variable is reused; each store is closed after a miss, before the next
            // one is opened.
            x509Store.Open(OpenFlags.ReadOnly);

            result = x509Store.Certificates.FindByThumbprint(thumbprint, hasPrivateKey);
            if (result != null)
            {
                return result;
            }

            x509Store.Close();

            // If certificate can't be found in our "service" store and in the local user store - try to search in the system store:
            x509Store = new X509Store(storeName, StoreLocation.LocalMachine);
            x509Store.Open(OpenFlags.ReadOnly);
            
            result = x509Store.Certificates.FindByThumbprint(thumbprint, hasPrivateKey);
            if (result != null)
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Reads HttpServerUri under the cloud root. A missing key, a missing or non-string value,
        /// or an empty string all fall back to the built-in default. An invalid string makes new
        /// Uri throw, which the endpoint builders catch.
        /// </summary>
        private static Uri GetHttpUri()
        {
            string serverUriString = null;
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CloudRootRegistryKeyName, false))
            {
                if (regKey != null)
                {
                    serverUriString = regKey.GetValue("HttpServerUri") as string;
                }
            }

            if (string.IsNullOrEmpty(serverUriString))
            {
                serverUriString = "http://cloudsvc.example/";
            }

            return new Uri(serverUriString);
        }

        /// <summary>
        /// Same lookup as GetHttpUri, using the HttpsServerUri value and an HTTPS default.
        /// </summary>
        private static Uri GetHttpsUri()
        {
            string serverUriString = null;
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CloudRootRegistryKeyName, false))
            {
                if (regKey != null)
                {
                    serverUriString = regKey.GetValue("HttpsServerUri") as string;
                }
            }

            if (string.IsNullOrEmpty(serverUriString))
            {
                serverUriString = "https://cloudsvc.example/";
            }

            return new Uri(serverUriString);
        }

        /// <summary>
        /// Builds all four candidates up front: HTTPS and HTTP, each pinned to the thumbprint
        /// constant and unpinned. The pinned builders call FindCertificate, with its registry
        /// writes, even in the branch that drops them.
        /// </summary>
        internal static List<ServiceEndpoint> GetServiceEndpoints<TService>(string relativeUri, X509Certificate2 clientCertificate)
        {
            const string cCertHash = "6FD201937C3E30BF420070DFE2EE001519C1090D";
            var resultList = new List<ServiceEndpoint>();
            var httpsServiceEndpoint = GetHttpsServiceEndpoint<TService>(relativeUri, clientCertificate, cCertHash);
            var httpsServiceEndpointNoCertHash = GetHttpsServiceEndpoint<TService>(relativeUri, clientCertificate);
            var httpServiceEndpoint = GetHttpServiceEndpoint<TService>(relativeUri, clientCertificate, cCertHash);
            var httpServiceEndpointNoCertHash = GetHttpServiceEndpoint<TService>(relativeUri, clientCertificate);
            var curDate = DateTime.UtcNow;
            var httpsMicrocodeReleaseDate = new DateTime(2017, 9, 15);
            var httpNotSupportedFromDate = new DateTime(2017, 11, 1);
            // Three cases. From the later cutoff on: unpinned HTTPS, then unpinned HTTP. Between
            // the cutoffs: unpinned HTTPS, unpinned HTTP, pinned HTTPS, pinned HTTP. Before the
            // earlier cutoff: the pinned pair first, then the unpinned pair. Null candidates are
            // skipped, so the list can be empty.
            if (curDate >= httpNotSupportedFromDate)
            {
                if (httpsServiceEndpointNoCertHash != null)
                {
                    resultList.Add(httpsServiceEndpointNoCertHash);
                }
                if (httpServiceEndpointNoCertHash != null)
                {
                    resultList.Add(httpServiceEndpointNoCertHash);
                }
            }
            else if (curDate >= httpsMicrocodeReleaseDate)
            {
                // After Sep 15, 2017 we should connect HTTPS first to receive a new update anyway.
                if (httpsServiceEndpointNoCertHash != null)
                {
                    resultList.Add(httpsServiceEndpointNoCertHash);
                }
                if (httpServiceEndpointNoCertHash != null)
                {
                    resultList.Add(httpServiceEndpointNoCertHash);
                }
                if (httpsServiceEndpoint != null)
                {
                    resultList.Add(httpsServiceEndpoint);
                }
                if (httpServiceEndpoint != null)
                {
                    resultList.Add(httpServiceEndpoint);
                }
            } 
            else 
            {
                // Legacy addresses should be connected first before Sep 15, 2017 
                if (httpsServiceEndpoint != null)
                {
                    resultList.Add(httpsServiceEndpoint);
                }
                if (httpServiceEndpoint != null)
                {
                    resultList.Add(httpServiceEndpoint);
                }
                if (httpsServiceEndpointNoCertHash != null)
                {
                    resultList.Add(httpsServiceEndpointNoCertHash);
                }
                if (httpServiceEndpointNoCertHash != null)
                {
                    resultList.Add(httpServiceEndpointNoCertHash);
                }
            } 

            return resultList;
        }

        /// <summary>
        /// Builds an HTTP endpoint secured at message level with a client certificate. When the
        /// thumbprint is found in TrustedPeople, the endpoint is pinned: certificate identity, no
        /// negotiation, the found certificate as default, and a validator requiring chain trust
        /// plus a thumbprint match. Otherwise, including a thumbprint that is not found, it uses
        /// the host's DNS identity, negotiates the service credential and accepts peer or chain
        /// trust.
        /// </summary>
        internal static ServiceEndpoint GetHttpServiceEndpoint<TService>(string relativeUri, X509Certificate2 clientCertificate, string serverCertificateThumbprint = null)
        {
            try 
            {

                X509Certificate2 serverCertificate = null;
                if (!string.IsNullOrEmpty(serverCertificateThumbprint)) 
                {
                    serverCertificate = FindCertificate(StoreName.TrustedPeople, serverCertificateThumbprint);
                }

                // relativeUri is resolved against the base URI, so a leading slash replaces the
                // base path, and a base without a trailing slash loses its last segment.
                Uri serviceUri             = new Uri(GetHttpUri(), relativeUri);
                EndpointAddress endpointAddress;

                if (serverCertificate != null) 
                {
                    EndpointIdentity endpointIdentity  = EndpointIdentity.CreateX509CertificateIdentity(serverCertificate);
                    endpointAddress = new EndpointAddress(serviceUri, endpointIdentity);
                }
                else
                {
                    EndpointIdentity endpointIdentity  = EndpointIdentity.CreateDnsIdentity(serviceUri.Host);
                    endpointAddress = new EndpointAddress(serviceUri, endpointIdentity);
                }

                // Quotas in bytes: strings up to 65,536, messages up to 5,242,880, buffer pool
                // 52,428,800; send and receive time out after 30 seconds. With
                // EstablishSecurityContext false, each message is secured on its own, without a
                // security session.
                var binding = new WSHttpBinding
                {
                    Security =
                    {
                        Mode = SecurityMode.Message,
                        Message =
                        {
                            ClientCredentialType = MessageCredentialType.Certificate,
                            AlgorithmSuite = SecurityAlgorithmSuite.Basic256Sha256Rsa15,
                            NegotiateServiceCredential = (serverCertificate == null),
                            EstablishSecurityContext = false
                        }
                    },
                    ReaderQuotas =
                    {
                        MaxStringContentLength = 64 * 1024
                    },
                    MaxReceivedMessageSize = 5 * 1024 * 1024, // 5 Mb
                    MaxBufferPoolSize      = 50 * 1024 * 1024, // 50 Mb
                    SendTimeout = TimeSpan.FromSeconds(30.0), 
                    ReceiveTimeout = TimeSpan.FromSeconds(30.0)
                };

                binding.ReaderQuotas.MaxBytesPerRead = 5 * 1024 * 1024; // In fact, it should be equal to MaxReceivedMessageSize
                binding.ReaderQuotas.MaxArrayLength  = 5 * 1024 * 1024; // In fact, it should be equal to MaxReceivedMessageSize
                
                var contractDescription = ContractDescription.GetContract(typeof(TService));
                var serviceEndpoint     = new ServiceEndpoint(contractDescription, binding, endpointAddress);
                var clientCredentials   = new ClientCredentials {ClientCertificate = {Certificate = clientCertificate}};


                if (serverCertificate != null)
                {
                    clientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                    clientCredentials.ServiceCertificate.Authentication.CustomCertificateValidator = new ThumbprintAndChainTrustCertificateValidator(serverCertificateThumbprint);
                    clientCredentials.ServiceCertificate.DefaultCertificate = serverCertificate;
                }
                else
                {
                    clientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.PeerOrChainTrust;
                }

                serviceEndpoint.Behaviors.Add(clientCredentials);

                return serviceEndpoint;
            } catch (Exception)
            {
                // Any failure, such as an invalid URI or a certificate lookup error, returns null,
                // so GetServiceEndpoints leaves this candidate out.
                return null;
            }
        }

        /// <summary>
        /// HTTPS variant: TLS protects the transport while the client certificate travels as a
        /// message credential with the default algorithm suite. Identity is always the host's DNS
        /// name, and validation is always peer or chain trust. A found pinned certificate only
        /// becomes the default service certificate and turns off negotiation, with no thumbprint
        /// validator.
        /// </summary>
        internal static ServiceEndpoint GetHttpsServiceEndpoint<TService>(string relativeUri, X509Certificate2 clientCertificate, string serverCertificateThumbprint = null)
        {
            try
            {
                X509Certificate2 serverCertificate = null;
                if (!string.IsNullOrEmpty(serverCertificateThumbprint))
                {
                    serverCertificate = FindCertificate(StoreName.TrustedPeople, serverCertificateThumbprint);
                }

                Uri serviceUri = new Uri(GetHttpsUri(), relativeUri);
                EndpointIdentity endpointIdentity = EndpointIdentity.CreateDnsIdentity(serviceUri.Host);

                EndpointAddress endpointAddress = new EndpointAddress(serviceUri, endpointIdentity);

                var binding = new WSHttpBinding
                {
                    Security =
                    {
                        Mode = SecurityMode.TransportWithMessageCredential,
                        Message =
                        {
                            ClientCredentialType = MessageCredentialType.Certificate,
                            NegotiateServiceCredential = (serverCertificate == null),
                            EstablishSecurityContext = false
                        }
                    },
                    ReaderQuotas =
                    {
                        MaxStringContentLength = 64*1024
                    },
                    MaxReceivedMessageSize = 5*1024*1024, // 5 Mb
                    MaxBufferPoolSize = 50*1024*1024, // 50 Mb
                    SendTimeout = TimeSpan.FromSeconds(30.0),
                    ReceiveTimeout = TimeSpan.FromSeconds(30.0)
                };

                binding.ReaderQuotas.MaxBytesPerRead = 5*1024*1024; // In fact, it should be equal to MaxReceivedMessageSize
                binding.ReaderQuotas.MaxArrayLength = 5*1024*1024; // In fact, it should be equal to MaxReceivedMessageSize

                var contractDescription = ContractDescription.GetContract(typeof (TService));
                var serviceEndpoint = new ServiceEndpoint(contractDescription, binding, endpointAddress);
                var clientCredentials = new ClientCredentials {ClientCertificate = {Certificate = clientCertificate}};
                clientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.PeerOrChainTrust;
                if (serverCertificate != null)
                {
                    clientCredentials.ServiceCertificate.DefaultCertificate = serverCertificate;
                }

                serviceEndpoint.Behaviors.Add(clientCredentials);

                return serviceEndpoint;
            }
            catch (Exception)
            {
                // Errors yield null here too, dropping this candidate from the list.
                return null;
            }
        }
    }
}
