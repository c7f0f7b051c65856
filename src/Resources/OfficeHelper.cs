using System;
using Microsoft.Win32;

namespace ELVAZO.NetworkClient.Resources {
    internal static class OfficeHelper {
        const string REG_OFFICEKEY_PREFIX = @"Software\Microsoft\Office\";
        const string REG_OFFICEKEY_SUFFIX = @"\Common\InstallRoot";
        public static string GetOfficePath() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings\ELVAZOClient\", false))
                using (RegistryKey installerKey = key.OpenSubKey("Installer", false)) {
                    string officeVersion = Convert.ToString(installerKey.GetValue("OutlookVersion"));
                    string officeKeyPath = REG_OFFICEKEY_PREFIX + officeVersion + REG_OFFICEKEY_SUFFIX;
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (RegistryKey officeKey = baseKey.OpenSubKey(officeKeyPath)) {
                        return Convert.ToString(officeKey.GetValue("Path"));
                    }
                }
            }
            catch (Exception) {
                return "";
            }
        }
    }
}
