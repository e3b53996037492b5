/*
 * Reads client settings from two registry roots under the local machine hive: the local cloud
 * configuration first and the central-store updates configuration second. It returns the first
 * value found, or a fixed default. Config is a lazily created process-wide singleton holding the
 * two readers, and RegistryConfig reopens its key on every lookup, so registry changes show
 * without a restart. Config also asks another process to check configuration through a pair of
 * named events, and builds the per-computer report file path from the host and domain names.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Threading;
using System.Net.Configuration;
using System.Collections.Generic;
using System.Security.AccessControl;
using LorneRen.OemFrameworkNET;
using System.Security.Cryptography;
using LorroTix.Core.Threading;
using System.Security.Cryptography.X509Certificates;
using LorroTix.CSE.Client.Common;
using System.Net.NetworkInformation;
using System.Net;

namespace LorroTix.CSE.Client.Misc
{
    public class Config
    {
        private static Config s_instance;
        private readonly RegistryConfig[] m_configs;

        public static Config Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from creating two
                // instances.
                if (s_instance == null)
                {
                    lock (typeof(Config))
                    {
                        if (s_instance == null)
                        {
                            s_instance = new Config();
                        }
                    }
                }

                return s_instance;
            }
        }

        private Config()
        {
            // List order sets priority: every getter below asks the local Cloud root before the
            // central Updates root.
            var configs = new List<RegistryConfig>()
            {
                new RegistryConfig(Registry.LocalMachine, GetLocalConfigRegistryRoot()), 
                new RegistryConfig(Registry.LocalMachine, GetCentralStoreConfigRegistryRoot()),
            };
            m_configs = configs.ToArray();
        }

        /// <summary>
        /// Sets the config-check event, then waits up to 60 seconds for the done event. Each event
        /// gets 100 ms to be opened. A missing event, a failed Set or a timeout gives false, and
        /// errors are written to the console instead of thrown.
        /// </summary>
        public bool SyncWithCentralStore()
        {
            try
            {
                // Set needs the Modify right, while waiting on the done event needs only
                // Synchronize.
                using (EventWaitHandle evConfigCheck = NamedEvents.OpenOrWait("Global\\PPManualUpdatesConfigCheck", EventWaitHandleRights.Modify, TimeSpan.FromMilliseconds(100)))
                {
                    if (evConfigCheck != null && evConfigCheck.Set())
                    {
                        using (EventWaitHandle evConfigCheckDone = NamedEvents.OpenOrWait("Global\\PPUpdatesConfigCheckDone", EventWaitHandleRights.Synchronize, TimeSpan.FromMilliseconds(100)))
                        {
                            if (evConfigCheckDone != null)
                            {
                                if (evConfigCheckDone.WaitOne(60000))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Console.WriteLine("Please make sure that PPWatcherSvc is running.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }

        public bool GetGenerateReportsAndReportsRoot(out string reportsRoot)
        {
            reportsRoot = null;

            bool generateReports = false;
            // Reports are on if any root, taken in order, holds a nonzero GenerateCloudReports
            // value, so a zero in the first root does not stop the second from enabling them.
            foreach (var config in m_configs)
            {
                if (config.TryGetGenerateReports(out generateReports) && generateReports)
                    break;
            }

            if (!generateReports)
                return false;

            // Takes the first non-empty reports root. If neither root has one, reportsRoot ends
            // null or empty and the method returns false.
            foreach (var config in m_configs)
            {
                if (config.TryGetReportsRoot(out reportsRoot) && !string.IsNullOrEmpty(reportsRoot))
                    break;
            }

            return !string.IsNullOrEmpty(reportsRoot);
        }

        public bool GetGenerateReportsAndReportFilePath(out string reportFilePath)
        {
            reportFilePath = null;

            string reportsRoot;
            if (!GetGenerateReportsAndReportsRoot(out reportsRoot) || string.IsNullOrEmpty(reportsRoot))
                return false;

            string fqdn;
            if (!TryGetComputerNameDnsFullyQualified(out fqdn))
                return false;

            // For example, root D:\Reports and FQDN pc1.corp.local give
            // D:\Reports\pc1.corp.local_cloud.log.
            reportFilePath = string.Format("{0}\\{1}_cloud.log", reportsRoot, fqdn);
            return true;
        }

        /// <summary>
        /// Returns the first CloudCertificatePath string found, even an empty one, and an empty
        /// string when neither root holds it.
        /// </summary>
        public string GetCertificatePath()
        {
            foreach (RegistryConfig config in m_configs)
            {
                string certificatePath;
                if (config.TryGetCertificatePath(out certificatePath))
                    return certificatePath;
            }

            return string.Empty;
        }

        /// <summary>
        /// CloudSyncInterval must be stored as an integer and counts minutes; a value of any other
        /// type counts as absent. When neither root has it, the interval is 90 minutes.
        /// </summary>
        public TimeSpan GetSyncInterval()
        {
            foreach (RegistryConfig config in m_configs)
            {
                int timeSpanInMinutes;
                if (config.TryGetSyncInterval(out timeSpanInMinutes))
                    return TimeSpan.FromMinutes(timeSpanInMinutes);
            }

            return TimeSpan.FromMinutes(90);
        }

        /// <summary>
        /// The $(OEM/ProductDir) token is expanded by OemFramework, so the real key path depends on
        /// that expansion.
        /// </summary>
        private string GetLocalConfigRegistryRoot()
        {
            return OemFramework.Instance.ExpandString(
                @"Software\$(OEM/ProductDir)\Config\CSE\Cloud");
        }

        private string GetCentralStoreConfigRegistryRoot()
        {
            return OemFramework.Instance.ExpandString(
                @"Software\$(OEM/ProductDir)\Config\CSE\Updates");
        }

        /// <summary>
        /// Appends the domain to the host name unless the host name already contains it as a
        /// substring. For example, host pc1 and domain corp.local give pc1.corp.local. An empty
        /// domain is contained in every name, so the bare host name is returned. Any exception
        /// gives false with an empty fqdn.
        /// </summary>
        internal bool TryGetComputerNameDnsFullyQualified(out string fqdn)
        {
            fqdn = string.Empty;

            try
            {
                // this is a way to get the fqdn name
                string domainName =
                    IPGlobalProperties.GetIPGlobalProperties().DomainName;

                string machineName = Dns.GetHostName();

                if (!machineName.Contains(domainName))
                {
                    fqdn = machineName + "." + domainName;
                }
                else
                {
                    fqdn = machineName;
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Reads typed values from one key path under a given hive. A missing key, a missing value, a
    /// wrong type or any exception all count as not found and return the type's default.
    /// </summary>
    class RegistryConfig
    {
        private static readonly string s_generateCloudReportsValueName = "GenerateCloudReports";
        private static readonly string s_cloudReportsRootValueName = "CloudReportsRoot";
        private static readonly string s_cloudCertificatePathValueName = "CloudCertificatePath";
        private static readonly string s_cloudSyncIntervalValueName = "CloudSyncInterval";

        private RegistryKey m_hRegistryHive;
        private string m_configRootKey;

        internal RegistryConfig(RegistryKey hRegistryHive, string configRootKey)
        {
            m_hRegistryHive = hRegistryHive;
            m_configRootKey = configRootKey;
        }

        internal bool TryGetGenerateReports(out bool result)
        {
            int regValue;
            if (!TryGetValue(s_generateCloudReportsValueName, out regValue))
            {
                result = false;
                return false;
            }

            // Any nonzero integer means true.
            result = regValue != 0;
            return true;
        }

        internal bool TryGetReportsRoot(out string result)
        {
            return TryGetValue(s_cloudReportsRootValueName, out result);
        }

        internal bool TryGetCertificatePath(out string result)
        {
            return TryGetValue(s_cloudCertificatePathValueName, out result);
        }

        internal bool TryGetSyncInterval(out int result)
        {
            return TryGetValue(s_cloudSyncIntervalValueName, out result);
        }

        /// <summary>
        /// The type test is exact: for example, a string "90" stored for CloudSyncInterval fails
        /// the int test and is treated as absent.
        /// </summary>
        private bool TryGetValue<T>(string valueName, out T result)
        {
            try
            {
                using (var hKey = m_hRegistryHive.OpenSubKey(m_configRootKey, false))
                {
                    if (hKey != null)
                    {
                        var val = hKey.GetValue(valueName);
                        if (val is T)
                        {
                            result = (T)val;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            result = default(T);
            return false;
        }
    }
}
