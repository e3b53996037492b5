/*
 * Hands out registration and synchronization service objects backed by two cached proxies, one per
 * service path. Each cache remembers the thumbprint of the certificate it was built with. The same
 * thumbprint reuses the proxy, while a different one replaces it, so alternating two certificates
 * rebuilds the proxy every time. One lock guards both caches. The static constructor turns off
 * Nagle and Expect: 100-continue process-wide before any proxy exists.
 */
using LorroTix.DTO.Registration.Operations;
using LorroTix.DTO.Synchronization.Operations;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace LorroTix.CSE.Client.Common
{
    /// <summary>
    /// A factory that provides a Cloud CSE service.
    /// </summary>
    public static class CloudServiceFactory
    {
        /// <summary>
        /// One lock for both caches, so building a registration proxy and a synchronization proxy
        /// never overlap.
        /// </summary>
        private static readonly object s_syncRoot = new object();
        private static CloudServiceProxy<ICloudRegistrationClientChannel> s_registrationServiceProxy;
        /// <summary>
        /// The thumbprint s_registrationServiceProxy was built with; compared ordinally, so any
        /// character difference counts as a new certificate.
        /// </summary>
        private static String s_customerCertificateThumbprint;
        private static CloudServiceProxy<ICloudSynchronizationClientChannel> s_synchronizationServiceProxy;
        private static String s_computerCertificateThumbprint;

        static CloudServiceFactory()
        {
            // These ServicePointManager settings affect service points created afterwards, which
            // is why they are set before the first proxy is built.
            System.Net.ServicePointManager.UseNagleAlgorithm = false;
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Creates a new cloud registration service
        /// </summary>
        /// <param name="customerCertificate">Certificate to be used to connect</param>
        public static ICloudRegistrationService CreateRegistrationService(X509Certificate2 customerCertificate)
        {
            var serviceProxy = GetOrCreateRegistrationServiceProxy(customerCertificate);
            // Callers passing certificates with the same thumbprint get service objects backed by
            // the same cached proxy.
            return (ICloudRegistrationService)serviceProxy.GetTransparentProxy();
        }

        /// <summary>
        /// Creates a new cloud synchronization service
        /// </summary>
        /// <param name="computerCertificate">Certificate to be used to connect</param>
        public static ICloudSynchronizationService CreateSynchronizationService(X509Certificate2 computerCertificate)
        {
            var serviceProxy = GetOrCreateSynchronizationServiceProxy(computerCertificate);
            return (ICloudSynchronizationService)serviceProxy.GetTransparentProxy();
        }

        private static CloudServiceProxy<ICloudRegistrationClientChannel> GetOrCreateRegistrationServiceProxy(X509Certificate2 customerCertificate)
        {
            // A null certificate throws before the lock is taken and leaves the cache as it was.
            if (customerCertificate == null)
            {
                throw new ArgumentNullException("customerCertificate", "Customer certificate is not found!");
            }
            
            lock (s_syncRoot)
            {
                // Rebuilt when no proxy exists or the thumbprint differs; for example, thumbprints
                // A, then B, then A create three proxies.
                if (s_registrationServiceProxy == null || !String.Equals(s_customerCertificateThumbprint, customerCertificate.Thumbprint, StringComparison.Ordinal))
                {
                    s_registrationServiceProxy = new CloudServiceProxy<ICloudRegistrationClientChannel>(
                        "Services/Registration", customerCertificate);
                    s_customerCertificateThumbprint = customerCertificate.Thumbprint;
                }
                
                return s_registrationServiceProxy;
            }
        }

        private static CloudServiceProxy<ICloudSynchronizationClientChannel> GetOrCreateSynchronizationServiceProxy(X509Certificate2 computerCertificate)
        {
            // A null certificate throws before the lock, leaving the synchronization cache
            // untouched.
            if (computerCertificate == null)
            {
                throw new ArgumentNullException("computerCertificate", "Computer certificate is not found!");
            }
            
            lock (s_syncRoot)
            {
                // Same rule as for registration: a changed thumbprint replaces the cached
                // synchronization proxy.
                if (s_synchronizationServiceProxy == null || !String.Equals(s_computerCertificateThumbprint, computerCertificate.Thumbprint, StringComparison.Ordinal))
                {
                    s_synchronizationServiceProxy = new CloudServiceProxy<ICloudSynchronizationClientChannel>(
                        "Services/Synchronization", computerCertificate);
                    s_computerCertificateThumbprint = computerCertificate.Thumbprint;
                }

                return s_synchronizationServiceProxy;
            }
        }
    }
}
