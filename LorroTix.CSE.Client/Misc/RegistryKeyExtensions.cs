/*
 * Copies every value of one registry key, keeping its value kind, into another key, then recurses
 * into each subkey, creating it under the destination. Same-named destination values are
 * overwritten and other values are kept.
 */
using Microsoft.Win32;

namespace LorroTix.CSE.Client.Misc
{
    public static class RegistryKeyExtensions
    {
        public static void CopyTo(this RegistryKey src, RegistryKey dst)
        {
            foreach (string valueName in src.GetValueNames())
                dst.SetValue(valueName, src.GetValue(valueName), src.GetValueKind(valueName));

            foreach (string subKeyName in src.GetSubKeyNames())
            using (RegistryKey subKey = src.OpenSubKey(subKeyName, false))
            using (RegistryKey dstSubKey = dst.CreateSubKey(subKeyName))
            {
                CopyTo(subKey, dstSubKey);
            }
        }
    }
}
