/*
 * Gives the client one static access layer to local and server-side resources. It parses the start
 * command line into SessionData, keeps login configurations as XML in the roaming application-data
 * folder, downloads and parses the menu file, launches external commands and manages per-session
 * cache folders under %TEMP%. Icons and other web resources go through one shared queue, drained
 * by a single background thread that is started on demand. LoadResource sends conditional HTTP
 * requests and stores results through Resource.UpdateCache. Session cache paths are built from
 * server address, library and user id, and GetSessionTempDir creates that folder whenever it is
 * asked for. The VB6 read methods consult VB6Environement only when the server lacks the Config
 * feature.
 */
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources.LegacyResources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using vbAccelerator.Components.Shell;

namespace ELVAZO.NetworkClient.Resources
{
    /// <summary>
    /// Diese Klasse ermöglicht den Zugriff auf Ressourcen wie Temp Verzeichnisse, Konfigurationen und Icons
    /// Alle zugriff auf Resourcen müssen über diese Schichte laufen
    /// </summary>
    public static class ResourceProvider
    {
        /// <summary>
        /// Logger keyed to the declaring type; GetCurrentMethod inside a static field initializer
        /// resolves to the static constructor, whose declaring type is ResourceProvider.
        /// </summary>
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Root of all session cache folders, %TEMP%\ELVAZO. The C_ constants below are
        /// compile-time values, so these initializers can use them before their declaration.
        /// </summary>
        private static readonly string PATH_DIASTEMPDIR = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"), C_PATH_DIASTEMPDIR);
        /// <summary>
        /// Roaming application-data folder that holds logininfo.xml and icons copied for shortcuts;
        /// GetAppDir creates it on first use.
        /// </summary>
        private static readonly string PATH_DIASAPPDIR = Path.Combine(Environment.ExpandEnvironmentVariables("%APPDATA%"), C_PATH_DIASAPPDIR);
        /// <summary>
        /// Folder of the running assembly with a trailing backslash, substituted for %INSTPATH% in
        /// ExecuteCommand, so command templates write %INSTPATH%file without a separator.
        /// </summary>
        private static readonly string PATH_DIASINSTDIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        private const string C_PATH_DIASTEMPDIR = "ELVAZO";
        private const string C_PATH_DIASAPPDIR = "ELVAZO Network Client .NET";
        private const string C_FILE_LOGININFO = "logininfo.xml";
        private const string C_FILE_VALIDCHAR = "ValidCharMask.dat";
        private const string C_FILE_POLICY = "policy.dat";

        /// <summary>
        /// Resources waiting for the background loader; the queue object is also the lock that
        /// guards both itself and tLoadingResources.
        /// </summary>
        private static Queue<Resource> lLoadingResources = new Queue<Resource>();
        /// <summary>
        /// Loader thread, or null when none is running. It is set and cleared only while the queue
        /// lock is held, which is how UpdateResource decides whether to start a new one.
        /// </summary>
        private static Thread tLoadingResources = null;

        #region Manager
        /// <summary>
        /// Der Manager wird registriert. Er verwaltet alle laufende Instanzen. 
        /// Es darf immer nur ein Manager existieren. Wenn der Manager nicht registriert werden kann, 
        /// bedeutet das es wird bereits ein anderer Manager ausgeführt wird.
        /// </summary>
        public static void SetupManager()
        {
            logger.Debug("Der Manager wird registriert...");
            Manager.RegisterServer();
        }

        public static void DestroyManager()
        {
            logger.Debug("Der Manager wird zerstört...");
            Manager.UnregisterServer();
        }

        /// <summary>
        /// Publishes this session with the hidden flag and the current process id, and returns
        /// whatever Client.RegisterInstance reports. The process id is the number that DIASPGM
        /// commands pass as /AUTOLOGIN= and that ParseCommandLine looks up through
        /// Client.GetInstanceByPid.
        /// </summary>
        public static bool RegisterInstance(SessionData sessionData, bool hidden)
        {
            SessionInfo sessionInfo = sessionData.GenerateSessionInfo();
            sessionInfo.Hidden = hidden;
            Process currentProcess = Process.GetCurrentProcess();
            sessionInfo.ProcessId = currentProcess.Id;
            return Client.RegisterInstance(sessionInfo);
        }

        /// <summary>
        /// Wertet die Parameter aus, die beim starten des Programms angegeben worden
        /// Wenn ungültige Parameter angegeben werden, wird eine Exception geworfen
        /// </summary>
        public static SessionData ParseCommandLine(String commandLine)
        {
            // Any failure inside is rethrown as ParseCommandLineException, including a non-numeric
            // /AUTOLOGIN value, a missing or empty referenced file, or a malformed /P= part. The
            // message carries the command line as it stands at that moment, which may already be
            // the first line of a referenced file.
            try
            {
                SessionData sessionData = new SessionData();

                // Sets LoginAlwaysPrompt. The switch counts only when at least one character
                // precedes it, because position 0 fails the greater-than-zero test; the same holds
                // for every IndexOf test below.
                if (commandLine.IndexOf("/LOGIN") > 0)
                {
                    sessionData.LoginAlwaysPrompt = true;
                }

                int posParam;
                int posFirstDash;
                int posSecondDash;
                int posEnd;

                // /P=<user>-<password>-<config> supplies credentials and a configuration name.
                // User and password end at the first and second dash after the switch, so neither
                // may contain a dash, and the configuration takes the rest of the line. Example:
                // app /P=U1-PW-CFG gives user U1 and password PW, and reads configuration CFG.
                if (commandLine.IndexOf("/P=") > 0)
                {
                    posParam = commandLine.IndexOf("/P=");
                    posFirstDash = commandLine.IndexOf("-", posParam + 1);
                    posSecondDash = commandLine.IndexOf("-", posFirstDash + 1);
                    // posEnd is Length + 1, so the substring length below works out to Length -
                    // posSecondDash - 1, exactly the remainder of the line after the second dash.
                    posEnd = commandLine.Length + 1;
                    if (posEnd == -1) posEnd = commandLine.Length + 1;
                    if (posParam > 0 && posFirstDash > posParam && posSecondDash > posFirstDash)
                    {
                        sessionData.LoginUserId = commandLine.Substring(posParam + 3, posFirstDash - posParam - 3);
                        sessionData.LoginPassword = commandLine.Substring(posFirstDash + 1, posSecondDash - posFirstDash - 1);
                        String serverconfig = commandLine.Substring(posSecondDash + 1, posEnd - posSecondDash - 2);
                        sessionData.ConfigClient = VB6Environement.ReadConfiguration(serverconfig);
                    }
                }

                // /AUTOLOGIN=<pid> copies the server configuration, credentials and server
                // features from the running instance with that process id, and clears
                // LoginFirstSignon. Everything after the switch is converted to an int, so the pid
                // must end the line. An unknown pid is only logged, and the fields keep what was
                // parsed so far.
                if (commandLine.IndexOf("/AUTOLOGIN=") > 0)
                {
                    posParam = commandLine.IndexOf("/AUTOLOGIN=");
                    int pid = Convert.ToInt32(commandLine.Substring(posParam + 11));
                    SessionInfo si = Client.GetInstanceByPid(pid);
                    if (si != null)
                    {
                        sessionData.ConfigClient = si.ConfigClient;
                        sessionData.LoginUserId = si.LoginUserId;
                        sessionData.LoginPassword = si.LoginPassword;
                        sessionData.ServerFeatures = si.ServerFeatures;
                        sessionData.LoginFirstSignon = false;
                    }
                    else
                    {
                        logger.DebugFormat("Die angegebene Sitzungsnummer wurde nicht gefunden, Der Anmeldebildschirm wird angezeigt. {0}", pid);
                    }
                }

                // (Die Datei kann den Parameter /AUTOLOGIN= , auswerten, der oben ausgewertet wurde)
                if (commandLine.IndexOf(".elvazo400") > 0)
                {
                    // The path runs from the start of the line through the extension, trimmed and
                    // stripped of quotes. The file's first line then replaces the command line for
                    // the program parsing below. This extension match is case-sensitive, and an
                    // empty file throws when lines[0] is read.
                    String sdiasfile = commandLine.Substring(0, commandLine.IndexOf(".elvazo400") + 10).Trim().Replace("\"", "");
                    logger.DebugFormat(".elvazo400 Datei gefunden: {0}", sdiasfile);
                    String[] lines = File.ReadAllLines(sdiasfile);
                    logger.DebugFormat(".elvazo400 Program: {0}", lines[0]);
                    commandLine = lines[0];
                }
                // Lese die ElvazoPgm Datei aus
                else if (commandLine.ToLowerInvariant().IndexOf(".diaspgm") > 0)
                {
                    // Same handling as .elvazo400, except that the extension is searched in a
                    // lowercased copy so any casing matches; the position found there is reused on
                    // the original string.
                    String sdiasfile = commandLine.Substring(0, commandLine.ToLowerInvariant().IndexOf(".diaspgm") + 8).Trim().Replace("\"", "");
                    logger.DebugFormat(".elvazoPgm Datei gefunden: {0}", sdiasfile);
                    String[] lines = File.ReadAllLines(sdiasfile);
                    logger.DebugFormat(".elvazoPgm Program: {0}", lines[0]);
                    commandLine = lines[0];
                }
                else if (commandLine.IndexOf(".ncm") > 0)
                {
                    // The mask file is read through MaskFileProvider, and a null result aborts
                    // parsing with an exception, which the catch below wraps.
                    String ncmFilePath = commandLine.Substring(0, commandLine.IndexOf(".ncm") + 4).Trim().Replace("\"", "");
                    var maskFile = MaskFileProvider.ReadNcm(ncmFilePath);
                    if (maskFile == null)
                    {
                        throw new Exception(String.Format("Die angegebene Bildschirmmaskendatei kann nicht eingelesen werden. {0}", ncmFilePath));
                    }
                    else
                    {
                        sessionData.LoginNcm = maskFile;
                        // The mask's program starts in mode 300 (FKT 3, LSF 0, RES 0) with no
                        // index. The name only takes effect when it is exactly ten characters
                        // long, since the check below expects the dash at position 10; otherwise
                        // the menu program is used.
                        commandLine = maskFile.ProgramName + "-300";
                    }
                }

                // Positional format: a ten-character program name, a dash at index 10, FKT, LSF
                // and RES as single characters at 11 to 13, an optional dash at 14 and the index
                // from 15 on. Example: ABCDEFGHIJ-300-K1 gives program ABCDEFGHIJ, FKT 3, LSF 0,
                // RES 0 and index K1. A line of 11 to 13 characters sets only the program.
                if (commandLine.Length > 10 && commandLine.Substring(10, 1) == "-")
                {
                    sessionData.LoginProgram = commandLine.Substring(0, 10);
                    if (commandLine.Length >= 14)
                    {
                        sessionData.LoginFkt = commandLine.Substring(11, 1);
                        sessionData.LoginLsf = commandLine.Substring(12, 1);
                        sessionData.LoginRes = commandLine.Substring(13, 1);
                    }
                    if (commandLine.Length > 15 && commandLine.Substring(14, 1) == "-")
                    {
                        // The 28 padding spaces make characters 15 to 42 exist for any line longer
                        // than 15, so LoginIdx is exactly 28 characters before the dash trim. For
                        // ABCDEFGHIJ-300-K1, LoginIdx is K1 followed by 26 spaces, while
                        // ExtendedIndex below is just K1, so the two differ and the log line
                        // fires.
                        String index = (commandLine + new String(' ', 28)).Substring(15, 28); // Extended Index kann bis zu 28 Zeichen haben
                        // der Seperator "-" wird vom file referenz mitüberliefert und muss ggf entfernt werden: "<PGM>-<FKT><LSF><RES>-<IDX>;PGM-FKT-LSF-RES-IDX;PGM-FKT-LSF-RES-IDX"
                        int i = index.LastIndexOf('-');
                        // Only the last dash counts: a padded index K1-X2 becomes K1, and an index
                        // without a dash is kept whole.
                        if (i > -1) index = index.Substring(0, i);
                        sessionData.LoginIdx = index;
                        logger.DebugFormat("Index gefunden: {0}", sessionData.LoginIdx);

                        // The same remainder without padding or truncation, cut at its last dash.
                        // Example: A-B;C-D becomes A-B;C.
                        index = commandLine.Substring(15); // Extended Index kann unendlich lang sein (limit liegt in der Shell)
                        // der Seperator "-" wird vom file referenz mitüberliefert und muss ggf entfernt werden: "<PGM>-<FKT><LSF><RES>-<IDX>;PGM-FKT-LSF-RES-IDX;PGM-FKT-LSF-RES-IDX"
                        i = index.LastIndexOf('-');
                        if (i > -1) index = index.Substring(0, i);
                        sessionData.ExtendedIndex = index;
                        if (sessionData.ExtendedIndex != sessionData.LoginIdx) logger.DebugFormat("Extended Index gefunden: {0}", sessionData.ExtendedIndex);
                    }
                }
                else
                {
                    // Used when no program is recognized; LoginAlwaysPrompt is set even if /P= or
                    // /AUTOLOGIN= supplied credentials earlier.
                    logger.Debug("Es wurde kein Programm angegeben, das Menuprogram PGZAGNMENU wird eingesetzt...");
                    sessionData.LoginProgram = "PGZAGNMENU";
                    sessionData.LoginFkt = "3";
                    sessionData.LoginLsf = "0";
                    sessionData.LoginRes = "0";
                    sessionData.LoginAlwaysPrompt = true;
                }
                return sessionData;
            }
            catch (Exception ex)
            {
                throw new ParseCommandLineException("Das Programm wurde aus einer ungültigen Umgebung gestartet." + Environment.NewLine +
                    "Die angegebene Befehlszeile lautet: " + Environment.NewLine + commandLine, ex);
            }
        }
        #endregion

        #region Anmeldeinformationen und Konfigurationen
        /// <summary>
        /// Lädt die Logindaten Datei und die VB6 Konfigurationen
        /// </summary>
        public static LoginInformation AssembleLoginInformation()
        {
            logger.Debug("Die Logindaten werden zusammen gesucht...");
            // Default instance, kept when logininfo.xml is missing or fails to load; load errors
            // are only logged.
            LoginInformation loginInformation = new LoginInformation();


            String appDir = GetAppDir();
            String filename = Path.Combine(appDir, C_FILE_LOGININFO);
            try
            {
                logger.DebugFormat("Die Datei {0} wird geladen...", filename);
                if (File.Exists(filename))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(LoginInformation));
                    using (TextReader tr = new StreamReader(filename))
                    {
                        loginInformation = xmlSerializer.Deserialize(tr) as LoginInformation;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugException(ex, "Fehler beim laden von " + filename);
            }

            try
            {
                logger.Debug("Die VB6 Konfigurationen werden geladen...");
                foreach (var cc in VB6Environement.ReadConfigurationList())
                {
                    // A VB6 configuration is added only when no entry has the same server address,
                    // library and port, so entries from the XML file win over VB6 entries with the
                    // same key. Any error while reading is swallowed, and configurations added
                    // before the error stay in the list.
                    if (!loginInformation.Configurations.Any(x => x.ServerAddress == cc.ServerAddress && x.Library == cc.Library && x.Port == cc.Port))
                    {
                        loginInformation.Configurations.Add(cc);
                    }
                }
            }
            catch
            {
            }

            logger.Debug("Die aktiven Sessions werden abgefragt...");
            // Active sessions are appended on every call without a duplicate check.
            loginInformation.ActiveSessions.AddRange(Client.GetActiveSessions());

            return loginInformation;
        }

        public static void SaveLoginInformation(LoginInformation loginInformation)
        {
            String appDir = GetAppDir();
            String filename = Path.Combine(appDir, C_FILE_LOGININFO);
            try
            {
                // Delete Doubled
                Dictionary<int, int> doubled = new Dictionary<int, int>();
                // The pairwise scan marks each configuration that repeats an earlier one's server
                // address and library; the port is not compared. Only the dictionary keys, the
                // later indexes, are used. Example: A/L1, B/L2, A/L1, A/L1 marks indexes 2 and 3,
                // so the first A/L1 survives.
                for (int i = 0; i < loginInformation.Configurations.Count; i++)
                {
                    var x = loginInformation.Configurations[i];
                    for (int j = 0; j < loginInformation.Configurations.Count; j++)
                    {
                        var y = loginInformation.Configurations[j];
                        if (i == j)
                            continue;

                        if (x.ServerAddress == y.ServerAddress && x.Library == y.Library)
                        {
                            if (i < j)
                                doubled[j] = i;

                            Console.WriteLine(y.Library);
                        }
                    }
                }

                // Removal runs from the highest index down, so earlier removals do not shift
                // indexes still to be removed. The list is changed in place, so the caller's
                // object loses the duplicates as well.
                foreach (var r in doubled.Keys.OrderByDescending(v => v))
                {
                    loginInformation.Configurations.RemoveAt(r);
                }

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(LoginInformation));
                // The StreamWriter overwrites the file. Any failure, including a serialization
                // error, is logged and not rethrown, so callers cannot tell whether the save
                // succeeded.
                using (TextWriter tw = new StreamWriter(filename))
                {
                    xmlSerializer.Serialize(tw, loginInformation);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException(ex, "Fehler beim speichern von " + filename);
            }
        }
        #endregion

        #region Menufile Ermittlung
        /// <summary>
        /// Lädt das Menu vom Server herunter oder aus dem Cache
        /// </summary>
        public static Menufile GetMenuFile(SessionData sessionData)
        {
            logger.Debug("Menudateiversion ermitteln...");

            Stream menufileStream = null;

            // The menu is cached as menufile.dat in the session folder. Its origin is set here
            // rather than through GetWebUrl, and from server version 4.1 on it adds library and
            // user query parameters.
            Resource resource = Resource.GetResource("menufile.dat", GetSessionTempDir(sessionData));
            resource.Origin = "http://" + sessionData.ConfigClient.ServerAddress + "/menufile";
            if (sessionData.SessionVersionElvazo >= 4.1M)
                resource.Origin += String.Format("?lib={0}&usr={1}", sessionData.SessionLibrary, sessionData.LoginUserId);

            logger.Client("Die Menudatei wird geladen...");
            // LoadResource returns null both on 304 Not Modified and on any download failure, and
            // in both cases the cached copy is read. That read throws if no menu was ever cached.
            byte[] data = LoadResource(resource) ?? File.ReadAllBytes(GetTempFilePath(resource.TempPath, resource.Name));

            menufileStream = new MemoryStream(data);

            logger.Debug("Die Menudatei wird geparst...");
            menufileStream.Position = 0;
            // Encoding.Default depends on the runtime and machine settings, so the menu text is
            // decoded with that encoding rather than a fixed one.
            using (StreamReader sr = new StreamReader(menufileStream, System.Text.Encoding.Default))
            {
                Menufile menufile = new Menufile();

                // UpdateResource only queues the icon download, so the icon may still be loading
                // when the menu is returned.
                menufile.Icon = ResourceIcon.GetResource("ELVAZO-iS.ico");
                UpdateResource(sessionData, menufile.Icon);

                // Three cursors record where the next SUB, DIV and ITM lines attach, and each
                // level resets the cursors below it. A DIV right after a MNU therefore lands in
                // that MNU, and an ITM before any group lands in the root.
                MenufileGroup lastMNU = menufile;
                MenufileGroup lastSUB = menufile;
                MenufileGroup lastDIV = menufile;
                // The first line is the version header. Later lines are semicolon-separated with
                // the tag first; lines with fewer than two fields and lines with unknown tags are
                // skipped.
                String vers = sr.ReadLine();
                menufile.Version = MenufileVersion.Parse(vers);
                while (!sr.EndOfStream)
                {
                    String line = sr.ReadLine();
                    string[] parts = line.Split(';');
                    if (parts.Length > 1)
                    {
                        switch (parts[0])
                        {
                            case "MNU":
                                MenufileGroup MNU = parseMenuFileGroup(sessionData, parts);
                                menufile.Entries.Add(MNU);
                                lastMNU = MNU;
                                lastSUB = MNU;
                                lastDIV = MNU;
                                break;
                            case "SUB":
                                MenufileGroup SUB = parseMenuFileGroup(sessionData, parts);
                                lastMNU.Entries.Add(SUB);
                                lastSUB = SUB;
                                lastDIV = SUB;
                                break;
                            case "DIV":
                                MenufileGroup DIV = parseMenuFileGroup(sessionData, parts);
                                lastSUB.Entries.Add(DIV);
                                lastDIV = DIV;
                                break;
                            case "ITM":
                                // Items need tag, description, icon number, program and mode, and
                                // an optional sixth field becomes Ubidx. The icon is requested as
                                // <program>.ico. A non-numeric icon number throws FormatException
                                // out of GetMenuFile.
                                if (parts.Length > 4)
                                {
                                    MenufileItem item = new MenufileItem();
                                    item.Beschreibung = parts[1];
                                    item.IconNummer = Convert.ToInt32(parts[2], NumberFormatInfo.InvariantInfo);
                                    item.Program = parts[3];
                                    item.ProgramMode = parts[4];
                                    item.Icon = ResourceIcon.GetResource(item.Program + ".ico");
                                    UpdateResource(sessionData, item.Icon);
                                    if (parts.Length > 5)
                                        item.Ubidx = parts[5];

                                    lastDIV.Entries.Add(item);
                                }
                                break;
                        }
                    }
                }

                // Pruning runs before the recent and favorites groups are added, so those groups
                // stay even when they have no entries.
                CleanUpEmptyMenuEntries(menufile);

                // Recent Items aus den alten .ini Dateien lesen
                if (!sessionData.IsFeatureSupported(ServerFeature.Config))
                {
                    // Runs only for servers without the Config feature. The result replaces
                    // MenuRecents, which VB6WriteMenuMaskPresentationConfig later writes back.
                    sessionData.ConfigClient.PresentationConfig.MenuRecents = VB6Environement.ReadMenuRecentItems(menufile);
                }

                MenufileGroupRecent recent = new MenufileGroupRecent();
                recent.IconOpen = ResourceIcon.GetResource("Mnu-bookmark-open.ico");
                recent.IconClosed = ResourceIcon.GetResource("Mnu-bookmark-closed.ico");
                UpdateResource(sessionData, recent.IconOpen);
                UpdateResource(sessionData, recent.IconClosed);
                // Recent goes to position 0, and from version 4.1 favorites is inserted at 0 after
                // it. The final order is favorites, recent, then the server's top-level entries.
                menufile.Entries.Insert(0, recent);

                if (sessionData.SessionVersionElvazo >= 4.1M)
                {
                    MenufileGroupFavoriten favoriten = new MenufileGroupFavoriten();
                    favoriten.IconOpen = ResourceIcon.GetResource("Mnu-favorite-open.ico");
                    favoriten.IconClosed = ResourceIcon.GetResource("Mnu-favorite-closed.ico");
                    UpdateResource(sessionData, favoriten.IconOpen);
                    UpdateResource(sessionData, favoriten.IconClosed);
                    menufile.Entries.Insert(0, favoriten);
                }

                return menufile;
            }
        }

        /// <summary>
        /// parts[1] is the description, parts[2] an optional icon number and parts[3] an optional
        /// icon base name, from which the open and closed icon files are derived and queued.
        /// Example: MNU;Sales;2;grp gives icon number 2 and the icons grp-open.ico and
        /// grp-closed.ico.
        /// </summary>
        private static MenufileGroup parseMenuFileGroup(SessionData sessionData, String[] parts)
        {
            MenufileGroup retval = new MenufileGroup();
            retval.Beschreibung = parts[1];
            if (parts.Length > 2)
            {
                retval.IconNummer = Convert.ToInt32(parts[2], NumberFormatInfo.InvariantInfo);
                if (parts.Length > 3)
                {
                    retval.IconOpen = ResourceIcon.GetResource(parts[3] + "-open.ico");
                    retval.IconClosed = ResourceIcon.GetResource(parts[3] + "-closed.ico");
                    UpdateResource(sessionData, retval.IconOpen);
                    UpdateResource(sessionData, retval.IconClosed);
                }
            }
            return retval;
        }

        /// <summary>
        /// Depth-first: children are cleaned before the parent's own RemoveAll, so a group holding
        /// only empty subgroups becomes empty and is removed one level up. The group passed in is
        /// only emptied, never removed, and items are always kept.
        /// </summary>
        private static void CleanUpEmptyMenuEntries(MenufileGroup menuFileGroup)
        {
            foreach (var item in menuFileGroup.Entries)
            {
                MenufileGroup group = item as MenufileGroup;
                if (group != null)
                {
                    CleanUpEmptyMenuEntries(group);
                }
            }
            menuFileGroup.Entries.RemoveAll(x => x is MenufileGroup && x.Entries.Count == 0);
        }
        #endregion

        #region VB6 Konfigurationen
        /// <summary>
        /// Returns null when the server supports the Config feature. Otherwise it reads the VB6
        /// presentation settings for the configuration name, falling back to a new
        /// ConfigPresentation when the read fails.
        /// </summary>
        public static ConfigPresentation VB6ReadPresentationConfiguration(SessionData sessionData)
        {
            ConfigPresentation presentationConfig = null;

            // Feature Prüfen... Kommando kann der Server ohne Konfiguration... Dann muss es hier nicht geladen werden
            // Wenn keine Konfiguration benötigt wird, bleibt der Wert auf NULL bzw wird der Legacy Server unterstützt
            if (!sessionData.IsFeatureSupported(ServerFeature.Config))
            {
                try
                {
                    presentationConfig = VB6Environement.ReadPresentationConfiguration(sessionData.ConfigClient.Name);
                }
                catch (Exception ex)
                {
                    logger.DebugException(ex, "Keine oder ungültige Maskendarstellungskonfiguration für aktuelle Session");
                    presentationConfig = new ConfigPresentation();
                }
            }

            return presentationConfig;
        }

        public static void VB6WritePresentationConfig(SessionData sessionData, ConfigPresentation presentationConfig)
        {
            // Writes only when the settings or their legacy part report changes.
            if (presentationConfig.HasModified() || presentationConfig.LegacyPresentationConfiguration.HasModified())
            {
                VB6Environement.WritePresentationConfig(sessionData, presentationConfig, sessionData.ConfigClient.Name);
            }
        }

        /// <summary>
        /// Unlike the presentation configuration, a failed read leaves the result null rather than
        /// a default object, so callers get null both when the server supports the Config feature
        /// and when the read fails.
        /// </summary>
        public static ConfigPresentationMask VB6ReadMaskPresentationConfig(SessionData sessionData)
        {
            ConfigPresentationMask presentationConfig = null;

            // Feature Prüfen... Kommando kann der Server ohne Konfiguration... Dann muss es hier nicht geladen werden
            // Wenn keine Konfiguration benötigt wird, bleibt der Wert auf NULL bzw wird der Legacy Server unterstützt
            if (!sessionData.IsFeatureSupported(ServerFeature.Config))
            {
                try
                {
                    presentationConfig = VB6Environement.ReadMaskPresentationConfig(sessionData);
                }
                catch (Exception ex)
                {
                    logger.DebugException(ex, "Keine oder ungültige Maskendarstellungskonfiguration für aktuellen Bildschirm");
                }
            }

            return presentationConfig;
        }

        public static void VB6WriteMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask maskPresentationConfig)
        {
            if (maskPresentationConfig.HasModified() || maskPresentationConfig.LegacyPresentationConfiguration.HasModified())
            {
                VB6Environement.WriteMaskPresentationConfig(sessionData, maskPresentationConfig);
            }
        }

        /// <summary>
        /// Same pattern for the menu mask: null when the server supports the Config feature or when
        /// the VB6 read fails.
        /// </summary>
        public static ConfigPresentationMask VB6ReadMenuMaskPresentationConfig(SessionData sessionData)
        {
            ConfigPresentationMask presentationConfig = null;

            // Feature Prüfen... Kommando kann der Server ohne Konfiguration... Dann muss es hier nicht geladen werden
            // Wenn keine Konfiguration benötigt wird, bleibt der Wert auf NULL bzw wird der Legacy Server unterstützt
            if (!sessionData.IsFeatureSupported(ServerFeature.Config))
            {
                try
                {
                    presentationConfig = VB6Environement.ReadMenuMaskPresentationConfig(sessionData);
                }
                catch (Exception ex)
                {
                    logger.DebugException(ex, "Keine oder ungültige Menudarstellungskonfigurationen");
                }
            }

            return presentationConfig;
        }

        public static void VB6WriteMenuMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask menuMaskPresentationConfig)
        {
            if (menuMaskPresentationConfig.HasModified() || menuMaskPresentationConfig.LegacyPresentationConfiguration.HasModified())
            {
                VB6Environement.WriteMenuMaskPresentationConfig(sessionData, menuMaskPresentationConfig);
            }

            // Recent items are written on every call, whether or not the mask settings changed.
            VB6Environement.WriteMenuRecentItems(sessionData.ConfigClient.PresentationConfig.MenuRecents);
        }

        /// <summary>
        /// Passes the whole client configuration to the VB6 OSP writer without any change check.
        /// </summary>
        public static void VB6WriteOSPConfig(SessionData sessionData)
        {
            VB6Environement.WriteOSPConfig(sessionData.ConfigClient);
        }
        #endregion

        #region Ausgelagerte Dienste

        /// <summary>
        /// Ersetzt die Platzhalter %HOSTNAME%, %DIASTEMP% und %TEMP% durch die Werte der aktuellen Sitzung.
        /// </summary>
        public static String ReplaceVariables(SessionData sessionData, String sourceString)
        {
            // Replacements are case-sensitive. %DIASTEMP% gets the session folder plus a
            // backslash, and %TEMP% gets Path.GetTempPath, which already ends in a separator.
            // Example: %DIASTEMP%report.pdf becomes <session folder>\report.pdf. Building the
            // session folder path also creates that folder.
            return sourceString.Replace("%HOSTNAME%", sessionData.ConfigClient.ServerAddress)
                .Replace("%DIASTEMP%", GetSessionTempDir(sessionData) + "\\")
                .Replace("%TEMP%", Path.GetTempPath());
        }

        #endregion
        #region Befehlsausführung

        /// <summary>
        /// Dispatches on a case-insensitive prefix. START opens and PRINT prints through the shell,
        /// SETTINGS shows the file property dialog without starting a process, and DIASPGM starts
        /// another copy of this client. CONSOLE is rejected, and anything else runs as program plus
        /// arguments.
        /// </summary>
        public static void ExecuteCommand(SessionData sessionData, String command)
        {
            bool startProcess = true;
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.UseShellExecute = true;

            if (command.ToUpper().StartsWith("START "))
            {
                processStartInfo.Verb = "open";
                processStartInfo.FileName = command.Substring(6);
                // On Unix the shell verb is not used: xdg-open receives the quoted target with
                // UseShellExecute off, and the Verb set above is discarded.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Unix: the desktop's open command opens the file, folder or URL
                    processStartInfo = new ProcessStartInfo("xdg-open", "\"" + command.Substring(6) + "\"") { UseShellExecute = false };
                }
            }
            else if (command.ToUpper().StartsWith("PRINT "))
            {
                processStartInfo.Verb = "print";
                processStartInfo.FileName = command.Substring(6);

            }
            else if (command.ToUpper().StartsWith("SETTINGS "))
            {
                startProcess = false;
                string filename = command.Substring(9);
                // startProcess is false here, so the launch block at the end is skipped.
                ShellExecute.ShowFilePropertyDlg(filename);
            }
            else if (command.ToUpper().StartsWith("DIASPGM "))
            {
                processStartInfo.Verb = "open";
                processStartInfo.FileName = Assembly.GetEntryAssembly().Location;
                // Starts a second copy of the entry executable with the given program line
                // followed by /AUTOLOGIN=<current pid>. ParseCommandLine in the new process uses
                // that pid to copy this instance's login.
                processStartInfo.Arguments = command.Substring(8) + " /AUTOLOGIN=" + Process.GetCurrentProcess().Id;
            }
            else if (command.ToUpper().StartsWith("CONSOLE "))
            {
                throw new NotSupportedException("CONSOLE wird nicht mehr unterstützt");
            }
            else
            {
                // Splits at the first space outside double quotes: the part before it is the file
                // and the rest the arguments. Quotes toggle the state but stay in the text.
                // Example: "C:\Tools\a.exe" x y gives the file with its quotes and the arguments x
                // y. Without such a space the whole command is the file.
                String filename = command;
                String arguments = "";
                bool inQuotes = false;
                for (int i = 0; i < command.Length; i++)
                {
                    if (command[i] == '"')
                    {
                        inQuotes = inQuotes ? false : true;
                    }
                    else if (command[i] == ' ' && !inQuotes)
                    {
                        filename = command.Substring(0, i);
                        if (command.Length > (i + 1))
                        {
                            arguments = command.Substring(i + 1);
                        }
                        break;
                    }
                }
                // %INSTPATH%OSP must be resolved before the general %INSTPATH% replacement below,
                // which would otherwise turn it into the install folder followed by OSP. It maps
                // to the OSP subfolder of the VB6 installation and throws when that path is blank.
                if (filename.Contains("%INSTPATH%OSP"))
                {
                    var path = VB6Environement.GetEnvironmentPath();
                    if (!String.IsNullOrWhiteSpace(path))
                    {
                        filename = filename.Replace("%INSTPATH%OSP", Path.Combine(path, "OSP"));
                    }
                    else
                    {
                        throw new Exception("Für diese OSP Funktion muss der VB6 Client installiert sein.");
                    }
                }

                // Only the file part gets %INSTPATH% and %OFFICEPATH%, and the arguments are
                // passed unchanged. OfficeHelper.GetOfficePath is called even when the placeholder
                // is absent.
                filename = filename.Replace("%INSTPATH%", PATH_DIASINSTDIR).Replace("%OFFICEPATH%", OfficeHelper.GetOfficePath());
                processStartInfo.FileName = filename;
                processStartInfo.Arguments = arguments;
            }

            if (startProcess)
            {
                try
                {
                    Process.Start(processStartInfo);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // ERROR_NO_ASSOCIATION
                    if (ex.NativeErrorCode == 1155)
                    {
                        // For error 1155, the open and print verbs retry with the openas dialog.
                        // For other verbs, including the empty verb of plain commands, the call
                        // ends without starting anything or throwing; any other native error is
                        // rethrown.
                        if (processStartInfo.Verb == "open" || processStartInfo.Verb == "print")
                        {
                            processStartInfo.Verb = "openas";
                            Process.Start(processStartInfo);
                        }
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }

        #endregion
        #region Hilfsfunktionen zur Ermittlung verschiedener Verzeichnisse

        /// <summary>
        /// Liefert das Applicationdatenverzeichnis, wenn es noch nicht vorhanden ist wird es erstellt
        /// </summary>
        private static String GetAppDir()
        {
            // Path.Combine with a single argument returns it unchanged. The folder is created on
            // first use, so later writes do not fail on a missing directory.
            String appDir = Path.Combine(PATH_DIASAPPDIR);
            if (!Directory.Exists(appDir))
            {
                Directory.CreateDirectory(appDir);
            }
            return appDir;
        }

        /// <summary>
        /// Liefert das Sessiontempverzeichnis, wenn es noch nicht vorhanden ist wird es erstellt
        /// </summary>
        public static String GetSessionTempDir(SessionData sessionData)
        {
            return GetSessionTempDir(sessionData.ConfigClient.ServerAddress, sessionData.ConfigClient.Library, sessionData.LoginUserId);
        }

        /// <summary>
        /// Liefert das Sessiontempverzeichnis, wenn es noch nicht vorhanden ist wird es erstellt
        /// </summary>
        private static String GetSessionTempDir(String serverAddress, String library, String userid)
        {
            // One folder per server, library and user, for example host_LIB_USER under
            // %TEMP%\ELVAZO, which keeps the cached files of different logins apart. Each call
            // creates the folder if it is missing.
            String sessionTempDir = Path.Combine(PATH_DIASTEMPDIR, serverAddress + "_" + library + "_" + userid);
            if (!Directory.Exists(sessionTempDir))
            {
                Directory.CreateDirectory(sessionTempDir);
            }
            return sessionTempDir;
        }

        /// <summary>
        /// Liefert das temporäre Verzeichnis
        /// </summary>
        public static String CreateTempWorkingDir(SessionData sessionData, DateTime now)
        {
            // The name combines the FILETIME ticks of the given moment with the process id, for
            // example work_<ticks>_4711, so concurrent processes get separate folders.
            // CreateDirectory simply returns when the folder already exists.
            String dir = "work_" + now.ToFileTime() + "_" + Process.GetCurrentProcess().Id;
            String tempWorkingDir = Path.Combine(GetSessionTempDir(sessionData), dir);
            Directory.CreateDirectory(tempWorkingDir);
            return tempWorkingDir;
        }

        public static String CleanUpFileName(String filename)
        {
            // Forward slashes become backslashes, then a single pass replaces each pair of
            // backslashes with one. a//b becomes a\b, while three slashes in a row leave two
            // backslashes.
            filename = filename.Replace('/', '\\');
            filename = filename.Replace("\\\\", "\\");
            return filename;
        }

        /// <summary>
        /// Liefert eine gecachte Resource
        /// </summary>
        public static Stream LoadStreamFromCache(SessionData sessionData, String name)
        {
            return LoadStreamFromCache(GetSessionTempDir(sessionData), name);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it, and FileShare.Read lets other
        /// readers open the file at the same time. A name that is not cached returns null, while a
        /// name that resolves outside the folder throws from GetTempFilePath.
        /// </summary>
        private static Stream LoadStreamFromCache(String tempDir, String name)
        {
            String filename = GetTempFilePath(tempDir, name);
            if (File.Exists(filename))
            {
                return new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            return null;
        }

        /// <summary>
        /// Reports the cache file's creation time rather than its last write time, or null when the
        /// file is absent.
        /// </summary>
        private static DateTime? LoadModifiedTimeFromCacheFile(String tempDir, String name)
        {
            String filename = GetTempFilePath(tempDir, name);
            if (File.Exists(filename))
            {
                FileInfo fi = new FileInfo(filename);
                return fi.CreationTime;
            }

            return null;
        }

        public static Stream SaveStreamToCache(SessionData sessionData, String name)
        {
            return SaveStreamToCache(GetSessionTempDir(sessionData), name);
        }

        /// <summary>
        /// Names may contain subfolders, which are created first. FileMode.Create truncates an
        /// existing file, and FileShare.None blocks other access until the caller disposes the
        /// stream.
        /// </summary>
        public static Stream SaveStreamToCache(String tempDir, String name)
        {
            String filename = GetTempFilePath(tempDir, name);
            string dir = Path.GetDirectoryName(filename);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            return new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
        }


        /// <summary>
        /// lädt die cacheDatei mit den ungültigen Zeichen
        /// </summary>
        public static Boolean[] LoadInvalidCharSetMask(SessionData sessionData)
        {
            // The file holds exactly 256 booleans of one byte each. A missing file and a short or
            // unreadable file both end in NotInCacheException, so callers see a single cache-miss
            // exception type.
            String filename = Path.Combine(GetSessionTempDir(sessionData), C_FILE_VALIDCHAR);
            if (File.Exists(filename))
            {
                try
                {
                    using (BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read)))
                    {
                        Boolean[] invalidCharSetMask = new Boolean[256];
                        for (int i = 0; i < 256; i++)
                        {
                            invalidCharSetMask[i] = br.ReadBoolean();
                        }
                        return invalidCharSetMask;
                    }
                }
                catch (Exception ex)
                {
                    throw new NotInCacheException("Cachefehler.", ex);
                }
            }
            throw new NotInCacheException("Die ungültigen Zeichen konnten nicht geladen werden (" + C_FILE_VALIDCHAR + ").");
        }

        /// <summary>
        /// speichert die cacheDatei mit den ungültigen Zeichen
        /// </summary>
        public static void SaveInvalidCharSetMask(SessionData sessionData, Boolean[] invalidCharSetMask)
        {
            String filename = Path.Combine(GetSessionTempDir(sessionData), C_FILE_VALIDCHAR);
            // Writes one byte per array entry; since the loader reads back exactly 256, the array
            // is expected to have that length.
            using (BinaryWriter bw = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write)))
            {
                foreach (Boolean b in invalidCharSetMask)
                {
                    bw.Write(b);
                }
            }
        }

        private static String GetPolicyFileName(SessionData sessionData)
        {
            return Path.Combine(GetSessionTempDir(sessionData), C_FILE_POLICY);
        }

        /// <summary>
        /// Splits on Environment.NewLine, and WritePolicy ends every line with a newline. A written
        /// [a, b] therefore reads back as [a, b, ""], with an empty last element. A missing file
        /// gives an empty array.
        /// </summary>
        public static String[] ReadPolicy(SessionData sessionData)
        {
            if (File.Exists(GetPolicyFileName(sessionData)))
            {
                using (StreamReader sr = new StreamReader(GetPolicyFileName(sessionData)))
                {
                    String text = sr.ReadToEnd();
                    return text.Split(new String[] { Environment.NewLine }, StringSplitOptions.None);
                }
            }

            return new String[0];
        }

        public static void WritePolicy(SessionData sessionData, String[] policy)
        {
            // The false argument opens the file for overwrite, replacing any earlier policy.
            using (StreamWriter sw = new StreamWriter(GetPolicyFileName(sessionData), false))
            {
                foreach (String line in policy)
                {
                    sw.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// A leading backslash is stripped because Path.Combine returns a rooted second argument as
        /// it is, which would drop the cache folder. The result must stay inside tempDir: a name
        /// such as ..\x.ico resolves outside it and throws ArgumentException.
        /// </summary>
        private static String GetTempFilePath(String tempDir, String file)
        {
            String path;
            if (file.StartsWith("\\"))
            {
                path = Path.Combine(tempDir, file.Substring(1));
            }
            else
            {
                path = Path.Combine(tempDir, file);
            }

            if (!IsInsideFolder(tempDir, path))
            {
                throw new ArgumentException("Der Dateiname liegt ausserhalb des Cacheverzeichnisses: " + file, "file");
            }
            return path;
        }

        /// <summary>
        /// Compares full paths after adding a separator to the base, so C:\T\ab does not count as
        /// inside C:\T\a. The comparison ignores case, and a null or empty base means the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(String baseDir, String path)
        {
            String basePath = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            String fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public static Byte[] LoadLocalFile(String path)
        {
            // The buffer is sized from the file length, and the int cast limits this to files
            // below 2 GB.
            using (FileStream fr = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] data = new byte[fr.Length];
                fr.Read(data, 0, (int)fr.Length);

                return data;
            }
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it; with this constructor other
        /// processes may still read the file.
        /// </summary>
        public static Stream LoadLocalFileStream(String path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        #endregion

        #region Multimedia Ressourcen

        /// <summary>
        /// The Multimedia folder is emptied only once per session, guarded by
        /// IsMultimediaFolderCleared, so links from earlier runs go while links made during this
        /// session accumulate. The folder is opened in the shell before the link, named after the
        /// target's file name plus .lnk, is written.
        /// </summary>
        public static void CreateMultimediaShellLink(SessionData session, String fileName)
        {
            String multimediaFolder = Path.Combine(GetSessionTempDir(session), "Multimedia");
            if (!session.IsMultimediaFolderCleared)
            {
                DirectoryInfo di = new DirectoryInfo(multimediaFolder);
                if (di.Exists)
                {
                    foreach (FileInfo file in di.GetFiles())
                    {
                        file.Delete();
                    }

                    foreach (DirectoryInfo dir in di.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                }
                session.IsMultimediaFolderCleared = true;
            }
            if (!Directory.Exists(multimediaFolder))
            {
                Directory.CreateDirectory(multimediaFolder);
            }
            ExecuteCommand(session, "START " + multimediaFolder);
            //vbAccelerator Version
            ShellLink link = new ShellLink();
            link.ShortCutFile = Path.Combine(multimediaFolder, Path.GetFileName(fileName)) + ".lnk";
            link.Target = fileName;
            link.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;
            link.Save();
        }

        //Creates a Link to start ELVAZO_NET from (Browser, OfficeIntegration etc.)
        public static String CreateShellLinkFromMenufileItemInTemp(SessionData session, MenufileItem item)
        {
            String tempDir = GetSessionTempDir(session);
            // The command line uses the PGM-MODE-UBIDX form that ParseCommandLine reads. With a
            // ten-character program and a three-character mode, the dashes fall at positions 10
            // and 14.
            String commandLine = item.Program + "-" + item.ProgramMode + "-" + item.Ubidx;
            String elvazoPgmPath = Path.Combine(tempDir, commandLine);

            String desc = item.Beschreibung;
            // Characters that are invalid in file names are removed from the description, and i
            // steps back after each removal so the character that moved into position i is checked
            // as well. Example: A/B:C becomes ABC.
            for (Int32 i = 0; i < desc.Length; i++)
            {
                if (Path.GetInvalidFileNameChars().Contains(desc[i]))
                {
                    desc = desc.Remove(i, 1);
                    i--;
                }
            }

            // The link name comes only from the description, so two items with the same
            // description overwrite each other's link.
            String linkPath = Path.Combine(tempDir, desc + ".lnk");

            ShellLink shortcut = new ShellLink();
            shortcut.ShortCutFile = linkPath; //Required
            shortcut.Description = item.Beschreibung;
            shortcut.Target = Assembly.GetEntryAssembly().Location;
            shortcut.Arguments = commandLine;
            shortcut.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;
            if (item.Icon != null)
            {
                // Das Icon muss zuerst an den entsprechenden Ort kopiert werden.
                String appDir = GetAppDir();
                String fromIconPath = Path.Combine(tempDir, item.Icon.Name);
                String toIconPath = Path.Combine(appDir, item.Icon.Name);
                // The icon is copied from the session cache to the application-data folder only
                // when both paths stay inside their folders and the cached file exists; otherwise
                // IconPath stays unset.
                if (IsInsideFolder(tempDir, fromIconPath) && IsInsideFolder(appDir, toIconPath) && File.Exists(fromIconPath))
                {
                    File.Copy(fromIconPath, toIconPath, true);
                    shortcut.IconPath = toIconPath;
                }
            }
            shortcut.Save();

            return linkPath;
        }

        #endregion

        #region Webresourcen

        public static String GetWebUrl(SessionData sessionData, Resource resource)
        {
            // From version 4.1 files come from GetFile, with the client's library as datlib, while
            // older servers serve them from /Icons/. The name is URL-encoded with whatever
            // encoding Encoding.Default gives on this runtime.
            if (sessionData.SessionVersionElvazo >= 4.1M)
                return "http://" + sessionData.ConfigClient.ServerAddress + "/GetFile?datlib=" + sessionData.ConfigClient.Library + "&file=" + System.Web.HttpUtility.UrlEncode(resource.Name, Encoding.Default);
            else
                return "http://" + sessionData.ConfigClient.ServerAddress + "/Icons/" + System.Web.HttpUtility.UrlEncode(resource.Name, Encoding.Default);
        }

        public static void UpdateResource(SessionData sessionData, Resource resource)
        {
            // Resources without a name are ignored. A resource still waiting in the queue is not
            // added again, but one that has finished loading is queued again by a later call.
            if (!String.IsNullOrEmpty(resource.Name))
            {
                bool isQueued;
                lock (lLoadingResources) isQueued = lLoadingResources.Contains(resource);
                if (!isQueued)
                {
                    resource.TempPath = GetSessionTempDir(sessionData);
                    if (String.IsNullOrEmpty(resource.Origin))
                        resource.Origin = GetWebUrl(sessionData, resource);
                    resource.LoadInfo();
                    // Status becomes Waiting before the worker can see the resource; LoadResource
                    // then switches it to Loading.
                    resource.Status = AsyncResourceStatus.Waiting;
                    lock (lLoadingResources)
                    {
                        lLoadingResources.Enqueue(resource);
                        // A worker starts only when none is running. It clears tLoadingResources
                        // under this same lock when it finds the queue empty, so a resource queued
                        // after that starts a fresh thread. As a background thread it does not
                        // keep the process alive.
                        if (tLoadingResources == null)
                        {
                            tLoadingResources = new Thread(LoadResources);
                            tLoadingResources.Name = "AsyncResourceLoader";
                            tLoadingResources.IsBackground = true;
                            tLoadingResources.Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes one resource per lock and downloads it outside the lock, so UpdateResource can
        /// keep queuing while a download runs. LoadResource catches its own exceptions, so a failed
        /// download does not end the loop.
        /// </summary>
        private static void LoadResources()
        {
            while (true)
            {
                Resource resource = null;
                lock (lLoadingResources)
                {
                    if (lLoadingResources.Count > 0)
                    {
                        resource = lLoadingResources.Dequeue();
                    }
                    else
                    {
                        tLoadingResources = null;
                        return;
                    }
                }
                ResourceProvider.LoadResource(resource);
            }
        }

        private static Byte[] LoadResource(Resource resource)
        {
            resource.Status = AsyncResourceStatus.Loading;
            logger.DebugFormat("Resource '{0}' wird geladen...", resource.Name);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(resource.Origin);
                request.Timeout = 30000;
                // With a timestamp the request is conditional, so an unchanged file comes back as
                // 304 and is not transferred again.
                if (resource.Timestamp != null)
                {
                    request.IfModifiedSince = resource.Timestamp.Value;
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The whole body is buffered in memory before the cache is updated with the
                    // server's Last-Modified value.
                    responseStream.CopyTo(memoryStream);
                    Byte[] data = memoryStream.ToArray();
                    resource.UpdateCache(data, response.LastModified);
                    logger.DebugFormat("Web Ressource '{0}' wurde vom Server geladen...", resource.Name);
                    return data;
                }

            }
            catch (Exception ex)
            {
                // HttpWebRequest reports 304 as a WebException, which maps to Cached, and every
                // other error sets Failure. Both paths return null, so callers fall back to the
                // cached file. The error response is closed afterwards to release the connection.
                if (ex is WebException && ((WebException)ex).Response is HttpWebResponse && ((HttpWebResponse)((WebException)ex).Response).StatusCode == HttpStatusCode.NotModified)
                {
                    resource.Status = AsyncResourceStatus.Cached;
                    logger.DebugFormat("Web Ressource '{0}' wurde vom Cache geladen...", resource.Name);

                }
                else
                {
                    resource.Status = AsyncResourceStatus.Failure;
                    logger.DebugFormatException(ex, "Fehler beim laden der Web Ressource {0}", resource.Origin);
                }
                (ex as WebException)?.Response?.Close();
            }
            return null;
        }

        #endregion

        #region Hilfsfunktionen

        /// <summary>
        /// Liefert eine temporäre Datei
        /// </summary>
        public static String GetTempFile()
        {
            // Path.GetTempFileName creates an empty, uniquely named file in the user's temp folder
            // and returns its path; the file stays until someone deletes it.
            return Path.GetTempFileName();
        }

        private static String GetSafeFilename(String filename)
        {
            // Drops every character listed by Path.GetInvalidFileNameChars, so a:b?c becomes abc.
            return new String(filename.Where(x => !Path.GetInvalidFileNameChars().Contains(x)).ToArray());
        }

        #endregion
    }
}
