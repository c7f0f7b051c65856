/*
 * Reads the remembered login from a DDE server through a fixed service and topic, requesting the
 * userid, password and config items in turn. Any DDE failure yields null rather than a partial
 * result.
 */
using System;
using NDde;
using NDde.Client;
using NDde.Server;

namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
    internal static class DDEHelper
    {
        public static DDELoginInfo GetLoginFromDDE()
        {
            using (DdeClient client = new DdeClient("ELVAZO-iS System Tray Login Controller", "LoginData"))
            {
                try
                {
                    client.Connect();

                    DDELoginInfo loginInfo = new DDELoginInfo();
                    // Each request waits up to 100 ms, and NUL characters are trimmed from both
                    // ends of the reply.
                    loginInfo.userid = client.Request("userid", 100).Trim('\0');
                    loginInfo.password = client.Request("password", 100).Trim('\0');
                    loginInfo.config = client.Request("config", 100).Trim('\0');
                    client.Disconnect();
                    return loginInfo;
                }
                catch (DdeException)
                {
                    // A DdeException from the connect or any request ends here, and the using
                    // still disposes the client.
                    return null;
                }
            }

        }
    }

    internal class DDELoginInfo
    {
        public string userid
        {
            get;
            set;
        }
        public string password
        {
            get;
            set;
        }
        public string config
        {
            get;
            set;
        }
    }
}
