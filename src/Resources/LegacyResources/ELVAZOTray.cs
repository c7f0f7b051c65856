/*
 * Reads, stores and clears the login that the ELVAZOTray process keeps. Reading goes through
 * DDEHelper, storing starts ELVAZOTray.exe with the login as arguments, and clearing closes a
 * running tray.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;

namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
    using System.Diagnostics;
    using ELVAZO.NetworkClient.Model;

    internal static class ELVAZOTray
    {
        public static bool HasRememberedLoginData(SessionData sessionData)
        {
            DDELoginInfo loginInfo = DDEHelper.GetLoginFromDDE();
            if (loginInfo != null)
            {
                return true;
            }

            return false;
        }

        public static bool GetRememberedLoginData(SessionData sessionData)
        {
            DDELoginInfo loginInfo = DDEHelper.GetLoginFromDDE();
            if (loginInfo != null)
            {
                // If the configuration can't be read, sessionData stays unchanged and false is
                // returned.
                var configClient = VB6Environement.ReadConfiguration(loginInfo.config);
                if (configClient != null)
                {
                    sessionData.ConfigClient = configClient;
                    sessionData.LoginUserId = loginInfo.userid;
                    sessionData.LoginPassword = loginInfo.password;
                    return true;
                }
            }

            return false;
        }

        public static void RememberLogin(SessionData sessionData)
        {
            // The arguments are joined by spaces: user "abc", password "xyz" and config "Main"
            // become "abc xyz Main".
            Process.Start(Path.Combine(VB6Environement.GetEnvironmentPath(), "ELVAZOTray.exe"), sessionData.LoginUserId.Trim() + " " + sessionData.LoginPassword.Trim() + " " + sessionData.ConfigClient.Name);
        }

        public static void ClearRememberedLogin(SessionData sessionData)
        {
            Process[] trays = Process.GetProcessesByName("ELVAZOTray");
            // Only the first tray found is closed, but every process handle found is disposed
            // below.
            Process proc = trays.FirstOrDefault();
            if (proc != null)
            {
                // The login stays remembered while the tray runs, so one that doesn't close is ended.
                if (!proc.CloseMainWindow() || !proc.WaitForExit(5000)) proc.Kill();
                // After a kill, this waits up to five more seconds for the process to exit.
                proc.WaitForExit(5000);
            }
            foreach (Process tray in trays) tray.Dispose();
        }
    }
}
