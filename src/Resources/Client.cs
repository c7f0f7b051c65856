/*
 * Connects over a named pipe to a manager process for the current logon and passes session lookups
 * and registrations to it. TryConnect opens a channel and pings it within the two-second
 * OpenTimeout, and returns null when nothing answers. RetryConnect repeats that up to three times.
 * GetActiveSessions tries once and returns an empty array without a manager, GetInstanceByPid
 * retries and returns null, and RegisterInstance starts the entry assembly with "/manager" until
 * one answers. Each public method makes one Call on its channel and then disposes the channel.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.ServiceModel;
using System.Threading.Tasks;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources.Elevation;
using ElvazoHelper;

namespace ELVAZO.NetworkClient.Resources
{
    public class Client
    {
        /// <summary>
        /// The logger is named after the declaring type, Client, which it gets through reflection.
        /// </summary>
        private static readonly IElvazoClientLog _logger = ElvazoClientLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The caller closes the returned channel, and its factory ends with it.
        /// </summary>
        private static IManager TryConnect()
        {
            IManager manager = null;
            ChannelFactory<IManager> channelFactory = null;
            EndpointAddress endPoint = null;
            System.ServiceModel.Channels.Binding binding = null;

            try
            {
                // The logon id is part of the pipe address, so each logon session reaches only a
                // manager listening under its own id.
                endPoint = new EndpointAddress("net.pipe://localhost/ElvazoClientNET_Manager_" + LookupAccountName.GetLogonId());
                binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { TransferMode = TransferMode.Streamed };
                binding.OpenTimeout = TimeSpan.FromSeconds(2);

                channelFactory = new ChannelFactory<IManager>(binding, endPoint);
                manager = channelFactory.CreateChannel();
                ((ICommunicationObject)manager).Closed += (s, e) => channelFactory.Abort();

                _logger.DebugFormat("Versuche auf Manager zu verbinden: '{0}'", endPoint.ToString());

                // Mono's pipe connect waits for ever when no manager listens, or fails while one starts:
                // bound it by the OpenTimeout and count both as no manager
                Task ping = Task.Run(() => Call(() => { manager.Ping(); return true; }));
                // WaitAny returns -1 when the two seconds pass; a faulted ping passes its
                // AggregateException on as the inner exception.
                if (Task.WaitAny(new[] { ping }, binding.OpenTimeout) < 0 || ping.IsFaulted)
                    throw new EndpointNotFoundException(endPoint.ToString(), ping.Exception);

                _logger.Debug("Verbindung zu Manager erfolgreich.");
                // The images keep a channel of their own, which stays open.
                ResourceMultiSizeImage.Converter = ResourceMultiSizeImage.Converter ?? new ChannelFactory<IManager>(binding, endPoint).CreateChannel();
                return manager;
            }        
            catch (EndpointNotFoundException ex)
            {
                _logger.DebugException(ex, "Verbindung zu Manager nicht erfolgreich.");
                // Aborting the factory also drops the channel made from it; exceptions other than
                // EndpointNotFoundException are not caught and reach the caller.
                channelFactory.Abort();
                return null;
            }
        }

        /// <summary>
        /// Mono's pipe server now and then resets a new connection before it reads the request: such a call is sent again, up to three times.
        /// </summary>
        private static T Call<T>(Func<T> call)
        {
            // The first two attempts swallow an IOException and wait 100 ms; on the third the
            // filter fails, so the exception reaches the caller. Other exceptions are never
            // retried.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return call();
                }
                catch (System.IO.IOException ex) when (attempt < 3)
                {
                    _logger.DebugException(ex, "Verbindung zu Manager unterbrochen, neuer Versuch.");
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private static IManager RetryConnect()
        {
            int maxtry = 3;
            IManager manager = null;

            // With the two-second ping limit, three failed tries take about six seconds before
            // null is returned.
            while (maxtry > 0 && manager == null)
            {
                manager = TryConnect();
                maxtry--;
            }
            return manager;
        }

        public static SessionInfo[] GetActiveSessions()
        {
            IManager manager = TryConnect();
            if (manager != null)
            {
                _logger.Debug("Manager aktiv, aktive Sitzungen sind vorhanden.");
                // The result is taken inside the using, and disposing the channel afterwards fires
                // Closed, which aborts the factory.
                using ((IDisposable)manager) return Call(() => manager.GetAllInstances());
            }
            else
            {
                _logger.Debug("Kein Manager aktiv, keine aktive Sitzung vorhanden.");
                // Without a manager the caller gets an empty array rather than null.
                return new SessionInfo[0];
            }
        }

        public static SessionInfo GetInstanceByPid(int pid)
        {
            IManager manager = RetryConnect();
            if (manager != null)
            {
                _logger.Debug("Manager aktiv, aktive Sitzungen sind vorhanden.");
                using ((IDisposable)manager) return Call(() => manager.GetInstanceByPid(pid));
            }
            else
            {
                _logger.Debug("Kein Manager aktiv, keine aktive Sitzung vorhanden.");
                return null;
            }
        }

        public static bool RegisterInstance(SessionInfo sessionInfo)  
        {
            int maxtry = 3;
            // The loop starts the manager at most three times, and each start is followed by up to
            // three connects; the log counts 4 - maxtry, giving 1, 2 and 3.
            IManager manager = TryConnect();
            while (maxtry > 0 && manager == null)
            {
                if (manager == null)
                {
                    _logger.DebugFormat("Kein Manager aktiv, der Manager wird gestartet, Versuch {0}...", 4 - maxtry);
                    // WaitForInputIdle returns once the new process's message loop is idle, and
                    // only then is a connect tried.
                    using (Process proc = Process.Start(System.Reflection.Assembly.GetEntryAssembly().Location, "/manager"))
                        proc.WaitForInputIdle();
                    _logger.Debug("Der Manager wurde gestartet.");
                    manager = RetryConnect();
                }
                maxtry--;
            }

            if (manager == null)
            {
                // This is reached only after three starts have each been followed by three failed
                // connects.
                throw new Exception("Die aktive Session konnte nicht registiert werden.");
            }

            using ((IDisposable)manager) return Call(() => manager.RegisterInstance(sessionInfo));
        }
    }
}
