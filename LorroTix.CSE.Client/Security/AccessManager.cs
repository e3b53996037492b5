/*
 * Gives one account, or takes away from it, access to the cloud configuration registry key under
 * the local machine hive and to the XML data folder. GrantAccess creates either place if it is
 * missing and adds an inheritable allow rule. RevokeAccess touches only what already exists and
 * purges every explicit rule for the SID. Both read the current security descriptor, change it in
 * memory and write it back, so nothing changes until the Set call runs.
 */
using System.IO;
using Microsoft.Win32;
using LorroTix.CSE.Client.Common;
using System.Security.Principal;
using System.Security.AccessControl;

using RegistryAccessRule = System.Security.AccessControl.RegistryAccessRule;

namespace LorroTix.CSE.Client.Security
{
    public class AccessManager
    {
        public void GrantAccess(SecurityIdentifier sid)
        {
            // Grant rights for SID to registry. CreateSubKey makes the key when it is missing; it is
            // opened again with the right to change its permissions, which CreateSubKey does not ask
            // for.
            Registry.LocalMachine.CreateSubKey(Configuration.CloudRootRegistryKeyName).Dispose();
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
                Configuration.CloudRootRegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions))
            {
                // The rights granted cover reading, writing and creating values and subkeys, but
                // not changing permissions or taking ownership.
                if (registryKey != null)
                {
                    var control = registryKey.GetAccessControl();

                    // With both inherit flags and no propagation flags, the rule applies to this
                    // key and to every subkey beneath it.
                    var accessRule = new RegistryAccessRule(
                        sid, RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                        RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);
                    
                    control.AddAccessRule(accessRule);
                    registryKey.SetAccessControl(control);
                }
            }

            // Grant rights for SID to file system.
            string xmlDataCloudPath = Configuration.XmlDataCloudPath;
            // The folder is created first so the rule has something to attach to.
            if (!Directory.Exists(xmlDataCloudPath))
                Directory.CreateDirectory(xmlDataCloudPath);

            var accessControl = Directory.GetAccessControl(xmlDataCloudPath);

            // Allows reading, writing, appending and deleting data and attributes, but leaves out
            // executing files, changing permissions and taking ownership. Both inherit flags carry
            // the rule down to every file and subfolder.
            var rule = new FileSystemAccessRule(
                sid, FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ReadAttributes |
                FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);

            accessControl.AddAccessRule(rule);
            Directory.SetAccessControl(xmlDataCloudPath, accessControl);
        }

        public void RevokeAccess(SecurityIdentifier sid)
        {
            // Revoke rights for SID from registry.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
                Configuration.CloudRootRegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions))
            {
                // OpenSubKey returns null for a missing key, which means there is nothing to
                // revoke there.
                if (registryKey != null)
                {
                    var control = registryKey.GetAccessControl();
                    // Removes every explicit allow and deny rule for the SID, not only the one
                    // GrantAccess added; inherited rules stay.
                    control.PurgeAccessRules(sid);
                    registryKey.SetAccessControl(control);
                }
            }

            // Revoke rights for SID from file system.
            string xmlDataCloudPath = Configuration.XmlDataCloudPath;
            // Unlike GrantAccess, a missing folder is not created and the method simply ends.
            if (!Directory.Exists(xmlDataCloudPath))
                return;
            
            var accessControl = Directory.GetAccessControl(xmlDataCloudPath);
            accessControl.PurgeAccessRules(sid);
            Directory.SetAccessControl(xmlDataCloudPath, accessControl);
        }
    }
}
