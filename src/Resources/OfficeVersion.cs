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
                return decimal.Parse(this.VersionString, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }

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
                return decimal.TryParse(this.DisplayVersion?.Split('.')[0], out version) ? version : 0;
            }
        }
    }
    
    /// <summary>
    /// Eine Hilfsklasse fuer die Versionsfeststellung von MS Office
    /// </summary>
    public static class OfficeVersion {
        private static List<OfficeVersionInformation> cachedOfficeAppInfo = null;
        private static List<OfficeSuiteVersionInformation> cachedOfficeSuiteInfo = null;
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
                string newGuid = "";

                for (int searchBits = 0; searchBits < 2; searchBits++) {
                    string path = "";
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
                                    OfficeVersionInformation curDOI = null;
                                    newGuid = "";
                                    foreach (var versionKey in installationKey.GetSubKeyNames()) {
                                        if (versionKey != newGuid) {
                                            if (curDOI != null && curDOI.InstalledApplications.Count > 0) {
                                                cachedOfficeAppInfo.Add(curDOI);
                                            }
                                            curDOI = new OfficeVersionInformation();
                                            curDOI.VersionString = versionKey;
                                            curDOI.BitVersion = OfficeBitVersion.BitVersion32;
                                            curDOI.InstalledApplications = new List<OfficeApplicationVersionInformation>();

                                            newGuid = versionKey;
                                            using (RegistryKey innerKey = baseKey.OpenSubKey(path + "\\" + versionKey + "\\Outlook")) {
                                                if (innerKey != null) {
                                                    string av = innerKey.GetValue("Bitness", "x86").ToString();
                                                    if (av == "x64") {
                                                        curDOI.BitVersion = OfficeBitVersion.BitVersion64;
                                                    }
                                                }
                                            }
                                        }
                                        using (RegistryKey innerKey = baseKey.OpenSubKey(path + "\\" + versionKey)) {
                                            if (innerKey != null) {
                                                foreach (string subKey in innerKey.GetSubKeyNames()) {
                                                    using (RegistryKey outKey = baseKey.OpenSubKey(path + "\\" + versionKey + "\\" + subKey + "\\InstallRoot")) {
                                                        if (outKey != null) {
                                                            if (outKey.GetValue("Path") != null) {
                                                                var oav = new OfficeApplicationVersionInformation();
                                                                oav.Path = outKey.GetValue("Path").ToString();
                                                                oav.ProgramName = subKey;
                                                                curDOI.InstalledApplications.Add(oav);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (curDOI != null && curDOI.InstalledApplications.Count > 0) {
                                        cachedOfficeAppInfo.Add(curDOI);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return cachedOfficeAppInfo;
        }

        /// <summary>
        /// Liefert den zugehoerigen Eintrag fuer eine Office-Anwendung im Klassenbaum der Registry
        /// </summary>
        /// <param name="applicationType">Anwendungstyp</param>
        /// <returns>Eintrag (Version)</returns>
        public static string GetOfficeClassVersion(OfficeApplicationType applicationType) {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default)) {
                if (baseKey != null) {
                    foreach (var innerKeyName in baseKey.GetSubKeyNames()) {
                        using (RegistryKey innerKey = baseKey.OpenSubKey(innerKeyName + @"\CurVer\")) {
                            if (innerKeyName.ToUpperInvariant() == (applicationType.ToString() + ".Application").ToUpperInvariant()) {
                                if (innerKey != null) {
                                    string version = innerKey.GetValue("").ToString();
                                    return version;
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
                string temporaeryString = null;
                RegistryKey RegChildKey;
                for (int bits_cycle = 0; bits_cycle < 2; bits_cycle++) {
                    string path = "";
                    if (bits_cycle == 0) {
                        path = REG_OFFICE_VERSION_6432;
                    }
                    else if (bits_cycle == 1) {
                        path = REG_OFFICE_VERSION_32;
                    }
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)) {
                        using (RegistryKey regvaluekey = baseKey.OpenSubKey(path)) {
                            if (regvaluekey != null) {
                                foreach (string regString in regvaluekey.GetSubKeyNames()) {
                                    if (!regString.Contains("{")) {
                                        RegChildKey = regvaluekey.OpenSubKey(regString);
                                        if (RegChildKey != null) {
                                            temporaeryString = RegChildKey.GetValue("DisplayName") as string;
                                            if (temporaeryString != null && temporaeryString.Contains("Microsoft Office")) {
                                                var an = new OfficeSuiteVersionInformation();
                                                an.DisplayName = temporaeryString;
                                                an.DisplayVersion = RegChildKey.GetValue("DisplayVersion") as string;
                                                cachedOfficeSuiteInfo.Add(an);
                                            }
                                            RegChildKey.Dispose();
                                        }
                                    }
                                }
                            }
                        }

                    }
                }

            }
            return cachedOfficeSuiteInfo.FirstOrDefault();
        }

        /// <summary>
        /// Liefert zu einem Anwendungstyp die installierte Version
        /// </summary>
        /// <param name="applicationType">Anwendungstyp (z.B. Word, Excel...)</param>
        /// <returns>Das Ergebnis der Suche ob ein Typ installiert ist</returns>
        public static OfficeApplicationVersionInformation GetCurrentOfficeApplicationVersionInformation(OfficeApplicationType applicationType) {
            string classVersion = GetOfficeClassVersion(applicationType);
            if (!String.IsNullOrEmpty(classVersion) && classVersion.IndexOf('.') > 0) {
                decimal version;
                string versionStr = classVersion.Substring(classVersion.LastIndexOf('.') + 1);
                if (decimal.TryParse(versionStr, out version)) {
                    var officeVersions = GetOfficeVersionInformation();
                    var curInfo = officeVersions.FirstOrDefault(x => x.Version == version);
                    if (curInfo != null) {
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
                var currentOfficeVersion = officeVersions.FirstOrDefault(x => x.Version == officeSuite.Version);
                return currentOfficeVersion;
            }
            return null;
        }
    }
}
