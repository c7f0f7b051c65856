/*
 * Finds the Office install folder. It reads the client's configured Outlook version from the
 * current user hive, then reads the Path value of that version's Common\InstallRoot key in the
 * 32-bit view of the local machine hive.
 */
using System;
using ELVAZO.NetworkClient.Resources.LegacyResources;
using Microsoft.Win32;

namespace ELVAZO.NetworkClient.Resources {
    internal static class OfficeHelper {
        const string REG_OFFICEKEY_PREFIX = @"Software\Microsoft\Office\";
        const string REG_OFFICEKEY_SUFFIX = @"\Common\InstallRoot";
        public static string GetOfficePath() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(VB6Environement.REG_BASEKEY, false))
                using (RegistryKey installerKey = key.OpenSubKey(VB6Environement.REG_CLIENT_INSTALL, false)) {
                    string officeVersion = Convert.ToString(installerKey.GetValue("OutlookVersion"));
                    // OutlookVersion "16.0" gives
                    // Software\Microsoft\Office\16.0\Common\InstallRoot.
                    string officeKeyPath = REG_OFFICEKEY_PREFIX + officeVersion + REG_OFFICEKEY_SUFFIX;
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (RegistryKey officeKey = baseKey.OpenSubKey(officeKeyPath)) {
                        return Convert.ToString(officeKey.GetValue("Path"));
                    }
                }
            }
            catch (Exception) {
                // A missing key makes OpenSubKey return null, and the next access throws and lands
                // here.
                return "";
            }
        }
    }
}
