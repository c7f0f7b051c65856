/*
 * Reads Windows product and build details from the CurrentVersion registry key under
 * HKEY_LOCAL_MACHINE into a WindowsSystemInformation object. RetrieveWindowsSystemInformation
 * first tries the 64-bit registry view and uses the 32-bit view only when the first attempt yields
 * null. When both attempts fail, it returns a placeholder whose ProductName marks the version as
 * unknown. FillInformationByKey copies each value and returns null when the subkey could not be
 * opened. The two Office enums are plain declarations with no logic attached.
 */
using System;

using Microsoft.Win32;


namespace ELVAZO.NetworkClient.Resources
{
    public enum OfficeApplicationType
    {
        Common = 0,         // Gemeinsame Datei
        Word = 1,           // Word Datei
        Excel = 2,          // Excel Datei
        Access = 3,         // Access Datei
        Outlook = 4,        // Outlook Datei
    }
    public enum OfficeBitVersion
    {
        BitVersion64 = 0,   // Office 64 Bit
        BitVersion32 = 1,   // Office 32 Bit
    }

    public static class SystemVersion
    {
        /// <summary>
        /// This relative path under HKEY_LOCAL_MACHINE is opened in both registry views.
        /// </summary>
        private const string REG_WINDOWS_SYSTEM = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";

        /// <summary>
        /// Ermittelt Informationen über das verwendte Betriebssystem
        /// </summary>
        /// <returns>WindowsSystemInformation</returns>
        public static WindowsSystemInformation RetrieveWindowsSystemInformation()
        {
            // This default instance is replaced by FillInformationByKey's result whenever the
            // 64-bit base key opens, and that result is null if the subkey is absent.
            WindowsSystemInformation wInfo = new WindowsSystemInformation();

            //.NET Framework für 64-Bit Betriebssysteme und 64-Bit Anwendungen
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (localKey != null)
            {
                // Both the base key and the subkey are disposed when the block ends. OpenSubKey
                // yields null for a missing subkey, and FillInformationByKey turns that into a
                // null result.
                using (localKey)
                using (RegistryKey systemKey = localKey.OpenSubKey(REG_WINDOWS_SYSTEM))
                    wInfo = FillInformationByKey(systemKey);
            }

            //.NET Framework für 64-Bit Betriebssysteme und 32-Bit Anwendungen
            if (wInfo == null)
            {
                // This second attempt goes through the 32-bit registry view and runs only when the
                // 64-bit attempt produced null.
                localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                if (localKey != null)
                {
                    using (localKey)
                    using (RegistryKey systemKey = localKey.OpenSubKey(REG_WINDOWS_SYSTEM))
                        wInfo = FillInformationByKey(systemKey);
                }
            }

            // When neither view yields the subkey, callers still get an object, but only
            // ProductName is set and every other property stays null.
            if (wInfo == null)
            {
                wInfo = new WindowsSystemInformation();
                wInfo.ProductName = "<Unbekannte Windows Version>";
            }
            
            return wInfo;
        }

        /// <summary>
        /// Copies ten named values from the opened key. Convert.ToString turns a missing value into
        /// an empty string, so when the key exists the properties are empty rather than null. For a
        /// null key it returns null, so the caller can try the next registry view.
        /// </summary>
        private static WindowsSystemInformation FillInformationByKey(RegistryKey localKey)
        {
            if (localKey != null)
            {
                WindowsSystemInformation wInfo = new WindowsSystemInformation();
                wInfo.RegisteredOrganization = Convert.ToString(localKey.GetValue("RegisteredOrganization"));
                wInfo.ProductName = Convert.ToString(localKey.GetValue("ProductName"));
                wInfo.RegisteredOwner = Convert.ToString(localKey.GetValue("RegisteredOwner"));
                wInfo.InstallationType = Convert.ToString(localKey.GetValue("InstallationType"));
                wInfo.ProductId = Convert.ToString(localKey.GetValue("ProductId"));
                wInfo.BuildLab = Convert.ToString(localKey.GetValue("BuildLab"));
                wInfo.BuildLabEx = Convert.ToString(localKey.GetValue("BuildLabEx"));
                wInfo.CurrentVersion = Convert.ToString(localKey.GetValue("CurrentVersion"));
                wInfo.CurrentBuild = Convert.ToString(localKey.GetValue("CurrentBuild"));
                wInfo.EditionId = Convert.ToString(localKey.GetValue("EditionID"));

                return wInfo;
            }
            else
                return null;
        }
    }

    /// <summary>
    /// Holds the strings read by SystemVersion, one property per CurrentVersion value of the same
    /// name (EditionId comes from "EditionID"). It stores values as read, with no parsing or
    /// validation.
    /// </summary>
    public class WindowsSystemInformation
    {
        private string productName;
        private string registeredOrganization; 
        private string productId;
        private string currentVersion;
        private string currentBuild;
        private string buildLab;
        private string buildLabEx;
        private string registeredOwner;
        private string editionId;
        private string installationType;

        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }
        public string RegisteredOrganization
        {
            get { return registeredOrganization; }
            set { registeredOrganization = value; }
        }
        public string ProductId
        {
            get { return productId; }
            set { productId = value; }
        }
        public string CurrentVersion
        {
            get { return currentVersion; }
            set { currentVersion = value; }
        }
        public string CurrentBuild
        {
            get { return currentBuild; }
            set { currentBuild = value; }
        }
        public string BuildLab
        {
            get { return buildLab; }
            set { buildLab = value; }
        }
        public string BuildLabEx
        {
            get { return buildLabEx; }
            set { buildLabEx = value; }
        }
        public string RegisteredOwner
        {
            get { return registeredOwner; }
            set { registeredOwner = value; }
        }
        public string EditionId
        {
            get { return editionId; }
            set { editionId = value; }
        }
        public string InstallationType
        {
            get { return installationType; }
            set { installationType = value; }
        }       
    }
}
