/*
 * Reads and writes the client's settings under the current user's registry key "VB and VBA Program
 * Settings", the same layout that VB6's SaveSetting and GetSetting use, and converts between the
 * stored strings and the model objects. For login, ReadConfigurationList and the last-used name
 * feed AssembleLoginInformation or GetLastUsedLoginData, and SaveLastUsedLoginData writes that
 * data back. Each presentation Read method has a Write counterpart that uses the same keys, field
 * order and units. Stored twips become pixels on read, and pixels become twips on write. The class
 * holds no state of its own beyond fixed key names and paths.
 */
namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
  #region

  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Windows.Forms;

  using ELVAZO.NetworkClient.Model;
  using ELVAZO.NetworkClient.Model.Enums;

  using Microsoft.VisualBasic.Compatibility.VB6;
  using Microsoft.Win32;

  #endregion

  /// <summary>
  /// Static helper. Every method opens and disposes its own registry keys, so calls can come in any
  /// order.
  /// </summary>
  internal static class VB6Environement
  {
    #region Constants

    /// <summary>
    /// Root key below HKEY_CURRENT_USER. Each named configuration is a subkey here, next to the
    /// "*"-prefixed keys defined below.
    /// </summary>
    internal const string REG_BASEKEY = "Software\\VB and VBA Program Settings\\ELVAZOClient\\";

    /// <summary>
    /// The key and its value share this name, so the last used configuration name is stored at
    /// "*LAST\*LAST".
    /// </summary>
    private const string REG_CLIENT_LAST = "*LAST";

    private const string REG_CLIENT_TEMP = "*TEMP";

    /// <summary>
    /// Value names under this key list the known configurations. WriteOSPConfig registers each name
    /// here with an empty value.
    /// </summary>
    private const string REG_CLIENT_MAIN = "*MAIN";

    private const string REG_CLIENT_CTS = "*CTS";

    private const string REG_CLIENT_WINDOWS = "*WINDOWS";

    private const string REG_CLIENT_WINMOD = "*WINMOD";

    private const string REG_CLIENT_CONTAINERS = "*CONTAINERS";

    private const string REG_CLIENT_COLUMNS = "*COLUMNS";

    private const string REG_CLIENT_GROUPOPEN = "*GROUPOPEN";

    private const string REG_CLIENT_INTERVAL_REFRESH = "*INT";

    private const string REG_CLIENT_FIELDTIPS = "*FIELDTIPS";

    internal const string REG_CLIENT_INSTALL = "Installer";
    
    private const string REG_CLIENT_MENUTREE = "MenuTree";

    private const string REG_OSP_BASEKEY = "Software\\VB and VBA Program Settings\\ELVAZO-iS OSP 2.0\\";

    private const string REG_OSP_DEFAULT = "*DEFAULT";

    #endregion

    #region Klassenvariablen

    /// <summary>
    /// Read from the 32-bit view of HKEY_LOCAL_MACHINE, not from the current user.
    /// </summary>
    private const string REG_INSTALLKEY = "Software\\ELVAZO-iS Network Client\\";

    private static readonly string PATH_APPDATA = Environment.ExpandEnvironmentVariables("%APPDATA%");

    private const string C_PATH_CONFIGDIR = "ELVAZO-iS Network Client";

    private static readonly string PATH_CONFIGDIR = Path.Combine(PATH_APPDATA, C_PATH_CONFIGDIR);

    private const string C_PATH_MENUTREE4 = "MenuTree4";

    private static readonly string PATH_MENUTREE4 = Path.Combine(PATH_CONFIGDIR, C_PATH_MENUTREE4);

    private const string C_FILE_MENUFILE = "menufile.dat";

    private static readonly string FILE_MENUFILE = Path.Combine(PATH_CONFIGDIR, C_FILE_MENUFILE);

    private const string C_PATH_DIASTEMPDIR = "ELVAZO400";

    private static readonly string PATH_DIASTEMPDIR = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"), C_PATH_DIASTEMPDIR);

    private const string C_FILE_INVALIDCHARS = "InvalidCharMask.dat";

    private static readonly string FILE_INVALIDCHARS = Path.Combine(PATH_DIASTEMPDIR, C_FILE_INVALIDCHARS);

    /// <summary>
    /// Added to the window size when ReadMaskPresentationConfig reads it and subtracted again in
    /// WriteMaskPresentationConfig. This keeps a stored size unchanged across a read/write round
    /// trip.
    /// </summary>
    private static readonly Size deltaOldWindowSize = new Size(26, 70);

    #endregion

    #region Methoden

    /// <summary>
    /// Builds the login choices: every readable configuration, preselected with the last used one.
    /// A configuration requested via DDE replaces that preselection.
    /// </summary>
    public static LoginInformation AssembleLoginInformation()
    {
      var result = new LoginInformation();

      // 1. Lese Konfigurationsliste
      result.Configurations.AddRange(ReadConfigurationList());

      // 2. Lies letzte verwendete Konfiguration und User
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        if (hkcu != null)
        {
          using (var hklast = hkcu.OpenSubKey(REG_CLIENT_LAST, false))
          {
            if (hklast != null)
            {
              var lastConfig = Convert.ToString(hklast.GetValue(REG_CLIENT_LAST));
              if (!string.IsNullOrEmpty(lastConfig))
              {
                // Matched by exact name against the list just read. If the stored name no longer
                // exists or could not be read, the preselection stays null.
                result.LastUsedConfiguration = result.Configurations.FirstOrDefault(x => x.Name == lastConfig);
              }
            }
          }
        }
      }

      // 3. Lies Konfiguration aus Start-Parametern bzw. DDE
      var ddeInfo = DDEHelper.GetLoginFromDDE();
      if (ddeInfo != null)
      {
        // The requested configuration, if it can be read, takes the place of the last used one.
        result.LastUsedConfiguration = ReadConfiguration(ddeInfo.config) ?? result.LastUsedConfiguration;
      }

      return result;
    }

    /// <summary>
    /// Returns null instead of throwing on any failure. This covers a missing base key or
    /// configuration subkey, where OpenSubKey yields null and the next access throws, as well as an
    /// unparsable Port. Callers such as ReadConfigurationList rely on that null to skip broken
    /// entries.
    /// </summary>
    public static ConfigClient ReadConfiguration(string name)
    {
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        try
        {
          var config = new ConfigClient();

          using (var hkconfig = hkcu.OpenSubKey(name, false))
          {
            config.Name = name;
            config.ServerAddress = Convert.ToString(hkconfig.GetValue("IP"));
            // A missing Port value gives 0, because Convert.ToInt32 turns null into 0.
            config.Port = Convert.ToInt32(hkconfig.GetValue("Port"), NumberFormatInfo.InvariantInfo);
            config.Library = Convert.ToString(hkconfig.GetValue("Library"));
            // Only the exact string "1" enables SSL. Any other value or a missing value means
            // false.
            config.UseSsl = Convert.ToString(hkconfig.GetValue("UseSSL")) == "1";
          }

          using (var hktemp = hkcu.OpenSubKey(REG_CLIENT_TEMP, false))
          {
            // The per-configuration value "LastUserID_<name>" wins. Convert.ToString turns a
            // missing value into an empty string, which triggers the fallback below.
            config.LastUserId = Convert.ToString(hktemp?.GetValue("LastUserID_" + name, null));
            if (string.IsNullOrEmpty(config.LastUserId))
            {
              // Falls back to the global "LastUserID", which SaveLastUsedUserForConfig writes on
              // every save. So a configuration with no per-name entry gets the most recently used
              // user of any configuration.
              config.LastUserId = Convert.ToString(hktemp?.GetValue("LastUserID", null));
            }
          }

          return config;
        }
        catch (Exception)
        {
          return null;
        }
      }
    }

    /// <summary>
    /// Returns an empty array when the base key or "*MAIN" is missing. The result is sorted by Name
    /// with the default string comparer, so its order does not depend on the registry's value
    /// order.
    /// </summary>
    public static ConfigClient[] ReadConfigurationList()
    {
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        var configs = new List<ConfigClient>();
        if (hkcu != null)
        {
          using (var hkmain = hkcu.OpenSubKey(REG_CLIENT_MAIN, false))
          {
            // The configuration names are the value names under "*MAIN"; their values are not
            // read. A missing "*MAIN" key gives an empty list.
            string[] configNames = hkmain?.GetValueNames() ?? new string[0];
            foreach(string configName in configNames)
            {
              var configClient = ReadConfiguration(configName);
              if (configClient != null)
              {
                configs.Add(configClient);
              }
            }
          }
        }

        return configs.OrderBy(x => x.Name).ToArray();
      }
    }

    /// <summary>
    /// Leaves sessionData untouched when no last configuration is stored. If the stored name cannot
    /// be read, ConfigClient is set to null and LoginUserId keeps its previous value.
    /// </summary>
    public static void GetLastUsedLoginData(SessionData sessionData)
    {
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        if (hkcu != null)
        {
          using (var hklast = hkcu.OpenSubKey(REG_CLIENT_LAST, false))
          {
            if (hklast != null)
            {
              string cfgName = Convert.ToString(hklast.GetValue(REG_CLIENT_LAST));
              if (!string.IsNullOrEmpty(cfgName))
              {
                sessionData.ConfigClient = ReadConfiguration(cfgName);
                if (sessionData.ConfigClient != null)
                {
                  sessionData.LoginUserId = sessionData.ConfigClient.LastUserId;
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// CreateSubKey creates the base key and "*LAST" when they are missing, so this works on a
    /// fresh profile. ConfigClient must be set before the call.
    /// </summary>
    public static void SaveLastUsedLoginData(SessionData sessionData)
    {
      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (var hklast = hkcu.CreateSubKey(REG_CLIENT_LAST))
        {
          hklast.SetValue(REG_CLIENT_LAST, sessionData.ConfigClient.Name);

          SaveLastUsedUserForConfig(sessionData.ConfigClient.Name, sessionData.LoginUserId);
        }
      }
    }

    /// <summary>
    /// Writes the user both globally and per configuration. This feeds both lookups in
    /// ReadConfiguration.
    /// </summary>
    private static void SaveLastUsedUserForConfig(string configName, string lastUsedUserName)
    {
      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (var hktemp = hkcu.CreateSubKey(REG_CLIENT_TEMP))
        {
          hktemp.SetValue("LastUserID", lastUsedUserName);
          hktemp.SetValue("LastUserID_" + configName, lastUsedUserName);
        }
      }
    }

    /// <summary>
    /// Reads fonts, size delta, recognition text and colour from the configuration's subkey. It
    /// reads the full-screen flag from "*WINMOD". Values that are absent keep the defaults given to
    /// GetValue, for example "Segoe UI" for FontNormal.
    /// </summary>
    public static ConfigPresentation ReadPresentationConfiguration(string name)
    {
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        // Standard-Werte setzen
        var presentationConfig = new ConfigPresentation();
        // Both the screen and the workstation configuration point to the object's legacy
        // configuration, so settings read here go into that one configuration.
        presentationConfig.CurrentScreenPresentationConfiguration = presentationConfig.LegacyPresentationConfiguration;
        presentationConfig.CurrentWorkstationPresentationConfiguration = presentationConfig.LegacyPresentationConfiguration;

        if (hkcu != null)
        {
          using (var hkconfig = hkcu.OpenSubKey(name, false))
          {
            using (var hkmod = hkcu.OpenSubKey(REG_CLIENT_WINMOD, false))
            {
              presentationConfig.FontNormal = (string)hkconfig.GetValue("FontNormal", "Segoe UI");
              presentationConfig.FontFixed = (string)hkconfig.GetValue("FontFixed", "Lucida Console");
              // Stored as an invariant-culture string, as WritePresentationConfig writes it. For
              // example, "1.5" parses as 1.5 whatever the user's locale.
              presentationConfig.FontSizeDelta = Convert.ToSingle(hkconfig.GetValue("FontSizeDelta", 0f), NumberFormatInfo.InvariantInfo);
              presentationConfig.RecognitionText = (string)hkconfig.GetValue("TitText");
              if (Convert.ToInt16(hkconfig.GetValue("ColorShow"), NumberFormatInfo.InvariantInfo) > 0)
              {
                // The value is an OLE colour integer with red in the low byte. For example, 255
                // converts to pure red. RecognitionColor is set only when ColorShow is positive.
                presentationConfig.RecognitionColor = ColorTranslator.FromOle(Convert.ToInt32(hkconfig.GetValue("Color"), NumberFormatInfo.InvariantInfo));
              }

              if (hkmod != null)
              {
                // The stored coordinates are not used to pick a screen. Any PosX other than -1
                // maps to the primary screen's device name.
                if (Convert.ToInt32(hkmod.GetValue("PosX", -1), NumberFormatInfo.InvariantInfo) != -1)
                {
                  presentationConfig.FullscreenDevice = Screen.PrimaryScreen.DeviceName;
                }
              }
            }
          }
        }

        // Called only after every value from the registry has been assigned. The mask and menu
        // readers end with the same call.
        presentationConfig.GetModifiedValuesAndReset();

        return presentationConfig;
      }
    }

    /// <summary>
    /// Mirrors ReadPresentationConfiguration. A null font or recognition text is stored as an empty
    /// string, and "Color" is written only while a colour is set. An older "Color" value can
    /// therefore remain, but it is ignored because ColorShow is "0".
    /// </summary>
    public static void WritePresentationConfig(SessionData sessionData, ConfigPresentation presentationConfig, string name)
    {
      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (var hkconfig = hkcu.CreateSubKey(name))
        {          
          using (var hkmod = hkcu.CreateSubKey(REG_CLIENT_WINMOD))
          {
            hkconfig.SetValue("FontNormal", presentationConfig.FontNormal ?? "");
            hkconfig.SetValue("FontFixed", presentationConfig.FontFixed ?? "");
            hkconfig.SetValue("FontSizeDelta", presentationConfig.FontSizeDelta.ToString(NumberFormatInfo.InvariantInfo));
            hkconfig.SetValue("TitText", presentationConfig.RecognitionText ?? "", RegistryValueKind.String);
            hkconfig.SetValue("ColorShow", presentationConfig.RecognitionColor.HasValue ? "1" : "0", RegistryValueKind.String);
            if (presentationConfig.RecognitionColor.HasValue)
            {
              hkconfig.SetValue("Color", ColorTranslator.ToOle(presentationConfig.RecognitionColor.Value).ToString(NumberFormatInfo.InvariantInfo), RegistryValueKind.String);
            }
            if (string.IsNullOrEmpty(presentationConfig.FullscreenDevice))
            {
              // -1 in all four values marks full-screen mode as off; the reader checks only PosX.
              // Values of kind String are passed as strings: Mono's registry converts nothing
              hkmod.SetValue("PosX", Convert.ToString(-1), RegistryValueKind.String);
              hkmod.SetValue("PosY", Convert.ToString(-1), RegistryValueKind.String);
              hkmod.SetValue("SizX", Convert.ToString(-1), RegistryValueKind.String);
              hkmod.SetValue("SizY", Convert.ToString(-1), RegistryValueKind.String);
            }
            else
            {
              // If the saved device name matches none of the current screens, the four "*WINMOD"
              // values are left as they were.
              var screen = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == presentationConfig.FullscreenDevice);
              if (screen != null)
              {
                // Stores the screen's working area in twips. ReadPresentationConfiguration only
                // checks that PosX is not -1.
                hkmod.SetValue("PosX", Convert.ToString(Support.PixelsToTwipsY(screen.WorkingArea.X)), RegistryValueKind.String);
                hkmod.SetValue("PosY", Convert.ToString(Support.PixelsToTwipsY(screen.WorkingArea.Y)), RegistryValueKind.String);
                hkmod.SetValue("SizX", Convert.ToString(Support.PixelsToTwipsY(screen.WorkingArea.Width)), RegistryValueKind.String);
                hkmod.SetValue("SizY", Convert.ToString(Support.PixelsToTwipsY(screen.WorkingArea.Height)), RegistryValueKind.String);
              }
            }
          }          
        }
      }
    }

    /// <summary>
    /// Loads the per-mask settings of the last screen in sessionData.Screens. Each setting lives in
    /// its own key under the same value name "&lt;ProgramName&gt;/&lt;MaskName&gt;". Settings whose
    /// key or value is missing keep the object's defaults.
    /// </summary>
    public static ConfigPresentationMask ReadMaskPresentationConfig(SessionData sessionData)
    {
      var presentationConfig = new ConfigPresentationMask();
      presentationConfig.CurrentScreenPresentationConfiguration = presentationConfig.LegacyPresentationConfiguration;
      presentationConfig.CurrentWorkstationPresentationConfiguration = presentationConfig.LegacyPresentationConfiguration;

      string valueName = sessionData.Screens.Last().ProgramName + "/" + sessionData.Screens.Last().MaskName;
      // Column and container keys are versioned by the first three characters of the invariant
      // version string. For example, a version that formats as "4.12" gives "*COLUMNS-4.1".
      string subkeyColumns = REG_CLIENT_COLUMNS + "-" + sessionData.SessionVersionElvazo.ToString(NumberFormatInfo.InvariantInfo).Substring(0, 3);
      string subkeyContainers = REG_CLIENT_CONTAINERS + "-" + sessionData.SessionVersionElvazo.ToString(NumberFormatInfo.InvariantInfo).Substring(0, 3);

      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        if (hkcu != null)
        {
          using (
            RegistryKey hkcts = hkcu.OpenSubKey(REG_CLIENT_CTS, false),
            hkcol = hkcu.OpenSubKey(subkeyColumns, false),
            hkcon = hkcu.OpenSubKey(subkeyContainers, false),
            hkgro = hkcu.OpenSubKey(REG_CLIENT_GROUPOPEN, false),
            hkint = hkcu.OpenSubKey(REG_CLIENT_INTERVAL_REFRESH, false),
            hkwin = hkcu.OpenSubKey(REG_CLIENT_WINDOWS, false), 
            hkfld = hkcu.OpenSubKey(REG_CLIENT_FIELDTIPS, false))
          {
            if (hkcts != null)
            {
              // -1 is used when this mask has no stored value.
              presentationConfig.ContainerSize = Convert.ToInt32(hkcts.GetValue(valueName, -1), NumberFormatInfo.InvariantInfo);
            }

            if (hkcol != null)
            {
              var value = hkcol.GetValue(valueName);
              if (value != null)
              {
                // Stored as a 1-based comma list and held 0-based. For example, "2,1,3" becomes
                // [1, 0, 2].
                presentationConfig.ColumnOrders = value.ToString().Split(',').ToList().ConvertAll(x => Convert.ToInt32(x, NumberFormatInfo.InvariantInfo) - 1).ToArray();
              }
            }

            if (hkcon != null)
            {
              var value = hkcon.GetValue(valueName);
              if (value != null)
              {
                // Tab-separated widths in twips, written with a trailing tab. TakeWhile stops at
                // the first empty entry, which drops that trailing field. At 96 DPI, "1500"
                // becomes 100 pixels.
                var sizes = value.ToString().Split('\t').TakeWhile(x => !string.IsNullOrEmpty(x)).ToList().ConvertAll(x => Convert.ToInt32(Support.TwipsToPixelsX(Convert.ToInt32(x)), NumberFormatInfo.InvariantInfo));
                // Erst die Positionen der Spaltengrößen bzgl. der ColumnOrders anpassen
                var columnOrders = presentationConfig.ColumnOrders.ToList();
                
                var columnSizes = new List<int>();

                // The stored widths are in display order. This loop re-indexes them by column
                // number. With ColumnOrders [1, 0, 2] and sizes [a, b, c], column 0 is at position
                // 1 and gets b, column 1 gets a, column 2 gets c, giving [b, a, c].
                for (int i = 0; i < Math.Min(presentationConfig.ColumnOrders.Length, sizes.Count); i++)
                {
                  var index = columnOrders.IndexOf(i);
                  if (index > -1 && index < sizes.Count)
                  {
                    columnSizes.Add(sizes[index]);
                  }
                }

                presentationConfig.ColumnSizes = columnSizes.ToArray();
              }
            }

            if (hkgro != null)
            {
              // Only the string "1" means expanded, and the default is "0".
              presentationConfig.ExpandRecords = (string)hkgro.GetValue(valueName, "0") == "1";
            }

            if (hkint != null)
            {
              presentationConfig.RefreshTimer = Convert.ToInt32(hkint.GetValue(valueName, 0), NumberFormatInfo.InvariantInfo);
            }

            if (hkwin != null)
            {
              var value = hkwin.GetValue(valueName);
              if (value != null)
              {
                // The fields, in the order WriteMaskPresentationConfig writes them, are: columns,
                // rows, width and height in twips, content width and height, X and Y in twips, and
                // the window mode.
                var row = value.ToString().Split('\t');

                presentationConfig.NumberOfColumns = Convert.ToInt32(row[0], NumberFormatInfo.InvariantInfo);
                presentationConfig.NumberOfRows = Convert.ToInt32(row[1], NumberFormatInfo.InvariantInfo);

                var size = new Size(Convert.ToInt32(Support.TwipsToPixelsX(Convert.ToInt32(row[2], NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo), Convert.ToInt32(Support.TwipsToPixelsY(Convert.ToInt32(row[3], NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo));
                // The window's own size gets the fixed delta, but the full-screen test below uses
                // the size without it.
                presentationConfig.WindowSize = Size.Add(size, deltaOldWindowSize);
                presentationConfig.WindowPosition = new Point(Convert.ToInt32(Support.TwipsToPixelsX(Convert.ToInt32(row[6], NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo), Convert.ToInt32(Support.TwipsToPixelsY(Convert.ToInt32(row[7], NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo));

                var windowRect = new Rectangle(presentationConfig.WindowPosition, size);
                // Takes the first screen whose working area the stored rectangle fills within 50
                // pixels on every side.
                var fullScreen = Screen.AllScreens.FirstOrDefault(x => ShouldDisplayFullScreen(x, windowRect));

                if (fullScreen != null) // move to the "fullscreen" screen
                {
                  // A window that filled a screen is moved 150 pixels in from that screen's
                  // top-left corner. Its size is kept.
                  presentationConfig.WindowPosition = new Point(fullScreen.WorkingArea.X + 150, fullScreen.WorkingArea.Y + 150);
                }

                // Content width and height are stored unconverted, unlike the other four size and
                // position fields.
                presentationConfig.ContentWidth = Convert.ToInt32(row[4], NumberFormatInfo.InvariantInfo);
                presentationConfig.ContentHeight = Convert.ToInt32(row[5], NumberFormatInfo.InvariantInfo);

                presentationConfig.Fenstermodus = Convert.ToInt32(row[8], NumberFormatInfo.InvariantInfo);
              }
            }
          }
        }
      }

      presentationConfig.GetModifiedValuesAndReset();

      return presentationConfig;
    }

    /// <summary>
    /// Adds the configuration's name to the "*MAIN" list and writes its library, address, OSP
    /// values and IP into its subkey. Port and UseSSL are not written here.
    /// </summary>
    public static void WriteOSPConfig(ConfigClient configClient)
    {
      // existierende Konfigurationen auffrischen
      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (var hkmain = hkcu.CreateSubKey(REG_CLIENT_MAIN))
        {
          using (var hksub = hkcu.CreateSubKey(configClient.Name))
          {
            hkmain.SetValue(configClient.Name, "");

            hksub.SetValue("Library", configClient.Library);
            hksub.SetValue("DDXPAdr", configClient.PresentationConfig.OSPConfig.Adressnummer);
            hksub.SetValue("DDXPPwd", configClient.PresentationConfig.OSPConfig.Password);
            hksub.SetValue("IP", configClient.ServerAddress);
          }
        }
      }

      // When marked as default, the name is also recorded under a separate root key as the default
      // configuration.
      if (configClient.PresentationConfig.OSPConfig.IsDefault)
      {
        using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_OSP_BASEKEY))
        {
          using (var hkdefault = hkcu.CreateSubKey(REG_OSP_DEFAULT))
          {
            hkdefault.SetValue("Config", configClient.Name);
          }
        }
      }
    }

    /// <summary>
    /// Counterpart of ReadMaskPresentationConfig. It uses the same value name and versioned key
    /// names, so both must see the same last screen and version.
    /// </summary>
    public static void WriteMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask maskPresentationConfig)
    {
      string valueName = sessionData.Screens.Last().ProgramName + "/" + sessionData.Screens.Last().MaskName;
      string subkeyColumns = REG_CLIENT_COLUMNS + "-" + sessionData.SessionVersionElvazo.ToString(NumberFormatInfo.InvariantInfo).Substring(0, 3);
      string subkeyContainers = REG_CLIENT_CONTAINERS + "-" + sessionData.SessionVersionElvazo.ToString(NumberFormatInfo.InvariantInfo).Substring(0, 3);

      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (
          RegistryKey hkcts = hkcu.CreateSubKey(REG_CLIENT_CTS),
          hkcol = hkcu.CreateSubKey(subkeyColumns),
          hkcon = hkcu.CreateSubKey(subkeyContainers),
          hkgro = hkcu.CreateSubKey(REG_CLIENT_GROUPOPEN),
          hkint = hkcu.CreateSubKey(REG_CLIENT_INTERVAL_REFRESH),
          hkwin = hkcu.CreateSubKey(REG_CLIENT_WINDOWS),
          hkfld = hkcu.CreateSubKey(REG_CLIENT_FIELDTIPS))
            {
          // Always written, even when it is still -1 from a missing stored value.
          hkcts.SetValue(valueName, Convert.ToString(maskPresentationConfig.ContainerSize), RegistryValueKind.String);

          if (maskPresentationConfig.ColumnOrders != null && maskPresentationConfig.ColumnOrders.Length > 0)
          {
            var value = new System.Text.StringBuilder();
            int columnCount = maskPresentationConfig.ColumnOrders.Length;
            for (int i = 0; i < columnCount; i++)
            {
              // Back to the 1-based form: [1, 0, 2] is written as "2,1,3". Widths are written only
              // when orders exist.
              value.Append((maskPresentationConfig.ColumnOrders[i] + 1).ToString(NumberFormatInfo.InvariantInfo) + (i < columnCount - 1 ? "," : ""));
            }

            hkcol.SetValue(valueName, value.ToString());

            if (maskPresentationConfig.ColumnSizes != null && maskPresentationConfig.ColumnSizes.Length > 0)
            {
              var columnSizes = new List<int>();
              for (int i = 0; i < Math.Min(maskPresentationConfig.ColumnOrders.Length, maskPresentationConfig.ColumnSizes.Length); i++)
              {
                // Reverses the re-indexing done on read, so widths are stored in display order.
                // With ColumnOrders [1, 0, 2] and ColumnSizes [b, a, c], this produces [a, b, c]
                // again.
                columnSizes.Add(maskPresentationConfig.ColumnSizes[maskPresentationConfig.ColumnOrders[i]]);
              }

              var sizesAsTwips = columnSizes.ConvertAll(x => (int)Support.PixelsToTwipsX(x));
              // The trailing tab matches the stored format. ReadMaskPresentationConfig drops the
              // resulting empty entry.
              hkcon.SetValue(valueName, string.Join("\t", sizesAsTwips) + "\t");
            }
          }

          hkgro.SetValue(valueName, maskPresentationConfig.ExpandRecords ? "1" : "0", RegistryValueKind.String);
          hkint.SetValue(valueName, Convert.ToString(maskPresentationConfig.RefreshTimer), RegistryValueKind.String);

          // Same nine fields in the same order as the reader expects. The size has the fixed delta
          // removed before conversion to twips, so a read window of 426×370 pixels is stored as
          // the twips of 400×300.
          var windowFields = new[] { maskPresentationConfig.NumberOfColumns.ToString(), maskPresentationConfig.NumberOfRows.ToString(), Convert.ToInt32(Support.PixelsToTwipsX(maskPresentationConfig.WindowSize.Width - deltaOldWindowSize.Width), NumberFormatInfo.InvariantInfo).ToString(), Convert.ToInt32(Support.PixelsToTwipsY(maskPresentationConfig.WindowSize.Height - deltaOldWindowSize.Height), NumberFormatInfo.InvariantInfo).ToString(), maskPresentationConfig.ContentWidth.ToString(), maskPresentationConfig.ContentHeight.ToString(), Convert.ToInt32(Support.PixelsToTwipsX(maskPresentationConfig.WindowPosition.X), NumberFormatInfo.InvariantInfo).ToString(), Convert.ToInt32(Support.PixelsToTwipsY(maskPresentationConfig.WindowPosition.Y), NumberFormatInfo.InvariantInfo).ToString(), maskPresentationConfig.Fenstermodus.ToString() };

          hkwin.SetValue(valueName, string.Join("\t", windowFields), RegistryValueKind.String);
        }
      }
    }

    /// <summary>
    /// Reads the menu window settings from the "MenuTree" key. The position and size are stored in
    /// twips, and their defaults of 0 give a zero point and size when missing.
    /// </summary>
    public static ConfigPresentationMask ReadMenuMaskPresentationConfig(SessionData sessionData)
    {
      var menuMaskPresentationConfig = new ConfigPresentationMask();
      menuMaskPresentationConfig.CurrentScreenPresentationConfiguration = menuMaskPresentationConfig.LegacyPresentationConfiguration;
      menuMaskPresentationConfig.CurrentWorkstationPresentationConfiguration = menuMaskPresentationConfig.LegacyPresentationConfiguration;

      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        if (hkcu != null)
        {
          using (var hkmen = hkcu.OpenSubKey(REG_CLIENT_MENUTREE, false))
          {
            if (hkmen != null)
            {
              // Stored as the strings "Wahr" and "Falsch". Any other string, including a
              // differently cased one, reads as false.
              menuMaskPresentationConfig.AutoHide = (string)hkmen.GetValue("AutoHide", "Falsch") == "Wahr";
              // Stored as a number and cast straight to the enum. The default is LargeIcons when
              // no value exists.
              menuMaskPresentationConfig.DisplayMode = (MenuDisplayMode)Convert.ToInt16(hkmen.GetValue("IconSize", (int)MenuDisplayMode.LargeIcons), NumberFormatInfo.InvariantInfo);
              menuMaskPresentationConfig.OpenGroups = (string)hkmen.GetValue("OpenGroups", "0") == "1";
              menuMaskPresentationConfig.MinimizeToSystray = (string)hkmen.GetValue("MinimizeToSystrayNET", "0") == "1";
              menuMaskPresentationConfig.WindowPosition = new Point(Convert.ToInt32(Support.TwipsToPixelsX(Convert.ToInt32(hkmen.GetValue("PosX", 0), NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo), Convert.ToInt32(Support.TwipsToPixelsY(Convert.ToInt32(hkmen.GetValue("PosY", 0), NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo));
              menuMaskPresentationConfig.WindowSize = new Size(Convert.ToInt32(Support.TwipsToPixelsX(Convert.ToInt32(hkmen.GetValue("SizeX", 0), NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo), Convert.ToInt32(Support.TwipsToPixelsY(Convert.ToInt32(hkmen.GetValue("SizeY", 0), NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo));
            }
          }
        }
      }

      menuMaskPresentationConfig.GetModifiedValuesAndReset();

      return menuMaskPresentationConfig;
    }

    /// <summary>
    /// Writes the same values back in the string forms that ReadMenuMaskPresentationConfig compares
    /// against, such as "Wahr"/"Falsch" and "1"/"0".
    /// </summary>
    public static void WriteMenuMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask menuMaskPresentationConfig)
    {
      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (var hkmen = hkcu.CreateSubKey(REG_CLIENT_MENUTREE))
        {
          hkmen.SetValue("AutoHide", menuMaskPresentationConfig.AutoHide ? "Wahr" : "Falsch", RegistryValueKind.String);
          hkmen.SetValue("IconSize", Convert.ToString((short)menuMaskPresentationConfig.DisplayMode), RegistryValueKind.String);
          hkmen.SetValue("OpenGroups", menuMaskPresentationConfig.OpenGroups ? "1" : "0", RegistryValueKind.String);
          hkmen.SetValue("MinimizeToSystrayNET", menuMaskPresentationConfig.MinimizeToSystray ? "1" : "0", RegistryValueKind.String);

          hkmen.SetValue("PosX", Convert.ToString(Convert.ToInt32(Support.PixelsToTwipsX(menuMaskPresentationConfig.WindowPosition.X), NumberFormatInfo.InvariantInfo)), RegistryValueKind.String);
          hkmen.SetValue("PosY", Convert.ToString(Convert.ToInt32(Support.PixelsToTwipsX(menuMaskPresentationConfig.WindowPosition.Y), NumberFormatInfo.InvariantInfo)), RegistryValueKind.String);
          hkmen.SetValue("SizeX", Convert.ToString(Convert.ToInt32(Support.PixelsToTwipsX(menuMaskPresentationConfig.WindowSize.Width), NumberFormatInfo.InvariantInfo)), RegistryValueKind.String);
          hkmen.SetValue("SizeY", Convert.ToString(Convert.ToInt32(Support.PixelsToTwipsX(menuMaskPresentationConfig.WindowSize.Height), NumberFormatInfo.InvariantInfo)), RegistryValueKind.String);
        }
      }
    }

    /// <summary>
    /// Parses "FavoritenNeu". Entries are tab-separated, each in the form
    /// "&lt;description&gt;@&lt;program&gt;-&lt;mode&gt;[-&lt;index&gt;]@&lt;icon&gt;". Entries
    /// that do not split into exactly three parts are skipped, including the empty one after the
    /// trailing tab.
    /// </summary>
    public static MenufileItem[] ReadMenuRecentItems(Menufile menufile)
    {
      var recentItems = new List<MenufileItem>();

      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        if (hkcu != null)
        {
          using (var hkmen = hkcu.OpenSubKey(REG_CLIENT_MENUTREE, false))
          {
            if (hkmen != null)
            {
              string items = (string)hkmen.GetValue("FavoritenNeu", "");
              foreach (var item in items.Split('\t'))
              {
                var parts = item.Split('@');
                if (parts.Length == 3)
                {
                  var menufileItem = new MenufileItem();
                  menufileItem.Beschreibung = parts[0];
                  // The program is the first 10 characters. The mode starts after the separator at
                  // position 10. For example, "PROG000001-ABC" gives program "PROG000001" and mode
                  // "ABC", and there is no index because the text is not longer than 15
                  // characters.
                  menufileItem.Program = parts[1].Substring(0, 10);
                  if (parts[1].Length >= 14)
                  {
                    menufileItem.ProgramMode = parts[1].Substring(11, 3);
                  }
                  if (parts[1].Length > 15 && parts[1].Substring(14, 1) == "-")
                  {
                    // The text is padded with spaces first, so the index is always exactly 28
                    // characters, even when shorter text was stored.
                    menufileItem.Ubidx = (parts[1] + new string(' ', 28)).Substring(15, 28);
                  }

                  menufileItem.IconNummer = Convert.ToInt32(parts[2], NumberFormatInfo.InvariantInfo);

                  recentItems.Add(menufileItem);
                }
              }
            }
          }
        }
      }

      return recentItems.ToArray();
    }

    /// <summary>
    /// Builds the format that ReadMenuRecentItems parses. Each entry ends with a tab, and the
    /// "-&lt;index&gt;" part is left out when Ubidx is empty. An empty array stores an empty
    /// string.
    /// </summary>
    public static void WriteMenuRecentItems(MenufileItem[] recentItems)
    {
      using (var hkcu = Registry.CurrentUser.CreateSubKey(REG_BASEKEY))
      {
        using (var hkmen = hkcu.CreateSubKey(REG_CLIENT_MENUTREE))
        {
          var items = new System.Text.StringBuilder();
          foreach (var recentItem in recentItems)
          {
            items.Append(recentItem.Beschreibung);
            items.Append("@");
            items.Append(recentItem.Program + "-" + recentItem.ProgramMode);
            if (!string.IsNullOrEmpty(recentItem.Ubidx))
            {
              items.Append("-" + recentItem.Ubidx);
            }
            items.Append("@");
            // Formatted with at least two digits, so icon 5 is written as "05". The reader parses
            // it back to 5.
            items.Append(recentItem.IconNummer.ToString("00", NumberFormatInfo.InvariantInfo));
            items.Append("\t");
          }

          hkmen.SetValue("FavoritenNeu", items.ToString(), RegistryValueKind.String);
        }
      }
    }

    /// <summary>
    /// Uses the 32-bit registry view, so on 64-bit Windows the value comes from the 32-bit section
    /// of the machine hive. Returns an empty string when the key is missing.
    /// </summary>
    public static string GetEnvironmentPath()
    {
      using (var hkinstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(REG_INSTALLKEY))
      {
        if (hkinstall != null)
        {
          return Convert.ToString(hkinstall.GetValue("Path"));
        }

        return "";
      }
    }

    /// <summary>
    /// Joins the install path with the "Client" value from "Installer". If the install path is
    /// empty, only that value is returned.
    /// </summary>
    public static string GetClientEXEPath()
    {
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, false))
      {
        using (var hkins = hkcu.OpenSubKey(REG_CLIENT_INSTALL, false))
        {
          return Path.Combine(GetEnvironmentPath(), Convert.ToString(hkins.GetValue("Client")));
        }
      }
    }

    /// <summary>
    /// Opens the keys writable but does not create them, so "Installer" must already exist.
    /// </summary>
    public static void SetClientEXEPath(string exe)
    {
      using (var hkcu = Registry.CurrentUser.OpenSubKey(REG_BASEKEY, true))
      {
        using (var hkins = hkcu.OpenSubKey(REG_CLIENT_INSTALL, true))
        {
          hkins.SetValue("Client", exe);
        }
      }
    }

    /// <summary>
    /// True only when all four window edges lie within 50 pixels of the screen's working area. For
    /// example, with an area of 0,0,1920×1040, a window at (10,5) sized 1900×1030 has edges 10,
    /// 1910, 5 and 1035, all within range.
    /// </summary>
    private static bool ShouldDisplayFullScreen(Screen screen, Rectangle window)
    {
      var area = screen.WorkingArea;

      // Each window edge must lie within 50 pixels of the matching screen edge:
      var left = area.X + 50 >= window.X && area.X - 50 <= window.X;
      var right = area.X + area.Width + 50 >= window.X + window.Width && area.X + area.Width - 50 <= window.X + window.Width;
      var top = area.Y + 50 >= window.Y && area.Y - 50 <= window.Y;
      var bottom = area.Y + area.Height + 50 >= window.Y + window.Height && area.Y + area.Height - 50 <= window.Y + window.Height;

      if (left && right && top && bottom)
      {
        return true;
      }

      return false;
    }
    #endregion
  }
}
