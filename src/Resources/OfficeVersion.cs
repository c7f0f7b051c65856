/*
 * Detects installed Microsoft Office from the registry in three ways. It reads the per-version
 * Office keys that list each program's InstallRoot path, the uninstall entries whose display name
 * mentions Microsoft Office, and the CurVer entry of an application's COM class. The first two
 * results are built into static lists on the first call and never rebuilt.
 * GetCurrentOfficeVersionInformation joins the uninstall major version with the matching
 * per-version entry. GetCurrentOfficeApplicationVersionInformation joins the class version with
 * that entry and then picks the program by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ELVAZO.NetworkClient.Resources {
    /// <summary>
    /// Ein Programmname und der relative Pfad zu der Datei
    /// </summary>
    public class OfficeApplicationVersionInformation {
        public string ProgramName { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// Package fuer den Version der Office Suite, Programmname und der relative Pfad zu der Datei
    /// </summary>
    public class OfficeVersionInformation {
        public OfficeBitVersion BitVersion{ get; set; }
        public string VersionString { get; set; }
        public decimal Version {
            get {
                // Parses with the invariant culture, so the key name "16.0" yields 16.0 on any
                // locale; a string that is not a number makes decimal.Parse throw.
                return decimal.Parse(this.VersionString, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }

        /// <summary>
        /// Path of the application entry named "Common", or null when no such entry exists.
        /// </summary>
        public string DefaultPath { 
            get{
                var common = this.InstalledApplications.FirstOrDefault(x=>x.ProgramName=="Common");
                if(common != null){
                    return common.Path;
                }
                return null;
            }
        }
        
        public List<OfficeApplicationVersionInformation> InstalledApplications { get; set; }
        public OfficeVersionInformation() {
            // Starts with an empty list, so DefaultPath can enumerate it without a null check.
            this.InstalledApplications = new List<OfficeApplicationVersionInformation>();
        }
    }

    /// <summary>
    /// Package fuer den Display-Namen der Office-Suite-Version und die Versionsnummer
    /// </summary>
    public class OfficeSuiteVersionInformation {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public decimal Version {
            get {
                decimal version;
                // Uses only the part before the first dot: "16.0.4266.1001" gives 16, and a null
                // or unparseable DisplayVersion gives 0.
                return decimal.TryParse(this.DisplayVersion?.Split('.')[0], out version) ? version : 0;
            }
        }
    }
    
    /// <summary>
    /// Eine Hilfsklasse fuer die Versionsfeststellung von MS Office
    /// </summary>
    public static class OfficeVersion {
        /// <summary>
        /// Filled on the first call of GetOfficeVersionInformation and returned unchanged
        /// afterwards, so registry changes after that call are not seen.
        /// </summary>
        private static List<OfficeVersionInformation> cachedOfficeAppInfo = null;
        /// <summary>
        /// Cache for GetOfficeSuiteVersionInformation, which returns only its first entry.
        /// </summary>
        private static List<OfficeSuiteVersionInformation> cachedOfficeSuiteInfo = null;
        /// <summary>
        /// The Wow6432Node paths are the 32-bit registry view as a 64-bit process sees it; the
        /// other paths are the native view.
        /// </summary>
        private const string REG_OFFICE_VERSION_6432 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string REG_OFFICE_VERSION_32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string REG_OFFICE_PROGRAM_6432 = @"SOFTWARE\Wow6432Node\Microsoft\Office";
        private const string REG_OFFICE_PROGRAM_32 = @"SOFTWARE\Microsoft\Office";

        /// <summary>
        /// Liefert die Verzeichnisse aller aktuell installierten Office-Programme (Versionsunabhaengig),
        /// und definiert die Bit-Version
        /// </summary>
        /// <returns>Liste von <see cref="OfficeVersionInformation"/></returns>
        public static List<OfficeVersionInformation> GetOfficeVersionInformation() {
            if (cachedOfficeAppInfo == null) {
                cachedOfficeAppInfo = new List<OfficeVersionInformation>();

                OfficeBitVersion bitValue = OfficeBitVersion.BitVersion32;
                string lastVersionKey = "";

                for (int searchBits = 0; searchBits < 2; searchBits++) {
                    string path = "";
                    // The loop counter cast to the enum selects the Wow6432Node path when it
                    // equals BitVersion64 and the native path when it equals BitVersion32.
                    bitValue = (OfficeBitVersion)searchBits;
                    if (bitValue == OfficeBitVersion.BitVersion64) {
                        path = REG_OFFICE_PROGRAM_6432;
                    }
                    else if (bitValue == OfficeBitVersion.BitVersion32) {
                        path = REG_OFFICE_PROGRAM_32;
                    }
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)) {
                        if (baseKey != null) {
                            using (RegistryKey installationKey = baseKey.OpenSubKey(path)) { 
                                if (installationKey != null) {
                                    OfficeVersionInformation versionInfo = null;
                                    // Reset for each pass, so entries from the first path never
                                    // merge with the second.
                                    lastVersionKey = "";
                                    foreach (var versionKey in installationKey.GetSubKeyNames()) {
                                        // Subkey names under one key are distinct, so each version
                                        // key starts a new entry; the previous entry is kept only
                                        // if it found at least one application.
                                        if (versionKey != lastVersionKey) {
                                            if (versionInfo != null && versionInfo.InstalledApplications.Count > 0) {
                                                cachedOfficeAppInfo.Add(versionInfo);
                                            }
                                            versionInfo = new OfficeVersionInformation();
                                            versionInfo.VersionString = versionKey;
                                            // Counts as 32-bit unless the version's Outlook key
                                            // has Bitness "x64"; a missing Bitness value is read
                                            // as "x86".
                                            versionInfo.BitVersion = OfficeBitVersion.BitVersion32;
                                            versionInfo.InstalledApplications = new List<OfficeApplicationVersionInformation>();

                                            lastVersionKey = versionKey;
                                            using (RegistryKey innerKey = baseKey.OpenSubKey(path + "\\" + versionKey + "\\Outlook")) {
                                                if (innerKey != null) {
                                                    string bitness = innerKey.GetValue("Bitness", "x86").ToString();
                                                    if (bitness == "x64") {
                                                        versionInfo.BitVersion = OfficeBitVersion.BitVersion64;
                                                    }
                                                }
                                            }
                                        }
                                        // Each child of the version key counts as an installed
                                        // program when it has an InstallRoot key with a Path
                                        // value; for example, 16.0\Word\InstallRoot becomes
                                        // ProgramName "Word" with that path.
                                        using (RegistryKey innerKey = baseKey.OpenSubKey(path + "\\" + versionKey)) {
                                            if (innerKey != null) {
                                                foreach (string subKey in innerKey.GetSubKeyNames()) {
                                                    using (RegistryKey installRootKey = baseKey.OpenSubKey(path + "\\" + versionKey + "\\" + subKey + "\\InstallRoot")) {
                                                        if (installRootKey != null) {
                                                            if (installRootKey.GetValue("Path") != null) {
                                                                var application = new OfficeApplicationVersionInformation();
                                                                application.Path = installRootKey.GetValue("Path").ToString();
                                                                application.ProgramName = subKey;
                                                                versionInfo.InstalledApplications.Add(application);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Stores the last version of the pass, because the loop only
                                    // stores an entry when a new key begins.
                                    if (versionInfo != null && versionInfo.InstalledApplications.Count > 0) {
                                        cachedOfficeAppInfo.Add(versionInfo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // An empty list, never null, when nothing was found.
            return cachedOfficeAppInfo;
        }

        /// <summary>
        /// Liefert den zugehoerigen Eintrag fuer eine Office-Anwendung im Klassenbaum der Registry
        /// </summary>
        /// <param name="applicationType">Anwendungstyp</param>
        /// <returns>Eintrag (Version)</returns>
        public static string GetOfficeClassVersion(OfficeApplicationType applicationType) {
            // Scans every subkey of the classes root and compares its name case-insensitively with
            // the type name plus ".Application". It returns the CurVer default value of the first
            // match, or null if no name matches or the match has no CurVer key.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default)) {
                if (baseKey != null) {
                    foreach (var innerKeyName in baseKey.GetSubKeyNames()) {
                        using (RegistryKey innerKey = baseKey.OpenSubKey(innerKeyName + @"\CurVer\")) {
                            if (innerKeyName.ToUpperInvariant() == (applicationType.ToString() + ".Application").ToUpperInvariant()) {
                                if (innerKey != null) {
                                    // GetValue("") reads the key's default value, for example
                                    // "Word.Application.16".
                                    return innerKey.GetValue("").ToString();
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// <see cref="GetOfficeSuiteVersionInformation"/> liefert die Office Version
        /// </summary>
        /// <returns>Die erste gefundene Office-Suite-Version</returns>
        public static OfficeSuiteVersionInformation GetOfficeSuiteVersionInformation() {
            if (cachedOfficeSuiteInfo == null) {
                cachedOfficeSuiteInfo = new List<OfficeSuiteVersionInformation>();
                string displayName = null;
                RegistryKey programKey;
                for (int searchBits = 0; searchBits < 2; searchBits++) {
                    string path = "";
                    if (searchBits == 0) {
                        // The Wow6432Node view is scanned first, so its entries come first in the
                        // list and win in FirstOrDefault.
                        path = REG_OFFICE_VERSION_6432;
                    }
                    else if (searchBits == 1) {
                        path = REG_OFFICE_VERSION_32;
                    }
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)) {
                        using (RegistryKey uninstallKey = baseKey.OpenSubKey(path)) {
                            if (uninstallKey != null) {
                                foreach (string programKeyName in uninstallKey.GetSubKeyNames()) {
                                    // Subkeys whose names contain a brace are skipped; only the
                                    // remaining entries are inspected.
                                    if (!programKeyName.Contains("{")) {
                                        programKey = uninstallKey.OpenSubKey(programKeyName);
                                        if (programKey != null) {
                                            displayName = programKey.GetValue("DisplayName") as string;
                                            if (displayName != null && displayName.Contains("Microsoft Office")) {
                                                var suiteInfo = new OfficeSuiteVersionInformation();
                                                suiteInfo.DisplayName = displayName;
                                                suiteInfo.DisplayVersion = programKey.GetValue("DisplayVersion") as string;
                                                cachedOfficeSuiteInfo.Add(suiteInfo);
                                            }
                                            // programKey is not in a using block, so it is
                                            // disposed here by hand.
                                            programKey.Dispose();
                                        }
                                    }
                                }
                            }
                        }

                    }
                }

            }
            // Null when no uninstall entry's name contained "Microsoft Office".
            return cachedOfficeSuiteInfo.FirstOrDefault();
        }

        /// <summary>
        /// Liefert zu einem Anwendungstyp die installierte Version
        /// </summary>
        /// <param name="applicationType">Anwendungstyp (z.B. Word, Excel...)</param>
        /// <returns>Das Ergebnis der Suche ob ein Typ installiert ist</returns>
        public static OfficeApplicationVersionInformation GetCurrentOfficeApplicationVersionInformation(OfficeApplicationType applicationType) {
            // For "Word.Application.16", the last segment "16" parses to 16. The cached entry with
            // Version 16 is chosen, and its first program whose name contains the type name,
            // ignoring case, is returned.
            string classVersion = GetOfficeClassVersion(applicationType);
            if (!String.IsNullOrEmpty(classVersion) && classVersion.IndexOf('.') > 0) {
                decimal version;
                string versionStr = classVersion.Substring(classVersion.LastIndexOf('.') + 1);
                // decimal.TryParse uses the current culture here, unlike the invariant parse in
                // Version.
                if (decimal.TryParse(versionStr, out version)) {
                    var officeVersions = GetOfficeVersionInformation();
                    var curInfo = officeVersions.FirstOrDefault(x => x.Version == version);
                    if (curInfo != null) {
                        // Null when no program name contains the type name.
                        return curInfo.InstalledApplications.FirstOrDefault(x => x.ProgramName.ToLowerInvariant().Contains(applicationType.ToString().ToLowerInvariant()));
                    }
                }
            }
            return null;

        }
        /// <summary>
        /// Liefert zur Office Version den cache
        /// </summary>
        /// <returns>Eine Office-Version</returns>
        public static OfficeVersionInformation GetCurrentOfficeVersionInformation() {
            var officeVersions = GetOfficeVersionInformation();
            var officeSuite = GetOfficeSuiteVersionInformation();
            if (officeSuite != null) {
                // The decimals compare by value, so key "16.0" matches display version "16.0.x" as
                // 16.0 equals 16; null when no key matches.
                var currentOfficeVersion = officeVersions.FirstOrDefault(x => x.Version == officeSuite.Version);
                return currentOfficeVersion;
            }
            return null;
        }
    }
}
