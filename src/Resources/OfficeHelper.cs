using System;
using Microsoft.Win32;

namespace ELVAZO.NetworkClient.Resources {
    internal static class OfficeHelper {
        const string REG_OFFICEKEY1 = @"Software\Microsoft\Office\";
        const string REG_OFFICEKEY2 = @"\Common\InstallRoot";
        public static string GetOfficePath() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings\ELVAZOClient\", false))
                using (RegistryKey installerKey = key.OpenSubKey("Installer", false)) {
                    string officeVersion = Convert.ToString(installerKey.GetValue("OutlookVersion"));
                    string keyValue = REG_OFFICEKEY1 + officeVersion + REG_OFFICEKEY2;
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (RegistryKey officeKey = baseKey.OpenSubKey(keyValue)) {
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
