/*
 * Runs a named-pipe WCF service for one logon session that tracks client sessions by their process
 * and converts images for them. RegisterServer opens the endpoint. Clients then call
 * RegisterInstance and later RemoveInstance, and a process Exited handler removes sessions whose
 * process ended without unregistering. Every access to the shared session list happens under a
 * lock on that list. When the last session is removed, the Windows Forms application exits, so the
 * manager runs only while some session is registered.
 */
using ELVAZO.NetworkClient.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using ELVAZO.NetworkClient.Resources.Elevation;
using ElvazoHelper;

namespace ELVAZO.NetworkClient.Resources {
    /// <summary>
    /// Single instance mode with multiple concurrency means one Manager object serves all client
    /// calls in parallel, which is why instances is locked everywhere.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Manager : IManager {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private List<SessionInfo> instances = new List<SessionInfo>();

        /// <summary>
        /// Created and opened by RegisterServer; UnregisterServer closes it, so it must run after
        /// RegisterServer.
        /// </summary>
        private static ServiceHost host = null;

        /// <summary>
        /// Lets a client check that the endpoint answers; it only logs.
        /// </summary>
        public void Ping() {
            //Auf Ping einfach zurueckmelden
            logger.DebugFormat("Ping empfangen...");
        }

        public static void RegisterServer() {
            // The logon id suffix gives each logon session its own pipe name, so clients reach the
            // manager of their own session.
            Uri namedPipeUri = new Uri("net.pipe://localhost/ElvazoClientNET_Manager_" + LookupAccountName.GetLogonId());

            logger.DebugFormat("Named Pipe wird registriert: '{0}'", namedPipeUri.ToString());
            host = new ServiceHost(typeof(Manager));
            host.AddServiceEndpoint(typeof(IManager), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { TransferMode = TransferMode.Streamed }, namedPipeUri);
            // Clients can connect only after Open succeeds.
            host.Open();
        }

        public static void UnregisterServer() {
            host.Close();
        }

        public bool RegisterInstance(SessionInfo sessionInfo) {
            lock (instances) {
                logger.DebugFormat("Eine Registieranforderung wurde empfangen... ID: {0}", sessionInfo.ProcessId);
                SessionInfo found = null;
                // Visible sessions count as duplicates when server, library, port, SSL flag and
                // credentials all match; hidden sessions only when the same process is already
                // registered as hidden.
                if (!sessionInfo.Hidden) {
                    found = instances.FirstOrDefault(x => x.ConfigClient.ServerAddress == sessionInfo.ConfigClient.ServerAddress
                                                        && x.ConfigClient.Library == sessionInfo.ConfigClient.Library
                                                        && x.ConfigClient.Port == sessionInfo.ConfigClient.Port
                                                        && x.ConfigClient.UseSsl == sessionInfo.ConfigClient.UseSsl
                                                        && x.LoginUserId == sessionInfo.LoginUserId
                                                        && x.LoginPassword == sessionInfo.LoginPassword
                                                        && !x.Hidden);
                }
                else {
                    found = instances.FirstOrDefault(x => x.ProcessId == sessionInfo.ProcessId && x.Hidden);
                    if (found != null) {
                        logger.Debug("Es existiert bereits eine versteckte Session mit dieser ID...");
                        // A repeated hidden registration reports success without adding a second
                        // entry.
                        return true;
                    }
                }

                if (found == null) {
                    logger.ClientFormat("Eine neue Session mit PID {0} wurde registiert ...", sessionInfo.ProcessId);
                    sessionInfo.ConfigClient.PresentationConfig = null;
                    // GetProcessById throws if no process with that id is running; the exception
                    // is not caught here and reaches the caller.
                    sessionInfo.SetProcess(System.Diagnostics.Process.GetProcessById(sessionInfo.ProcessId));
                    // Without EnableRaisingEvents the Exited event is not raised, and a client
                    // that ends without unregistering would stay in the list.
                    sessionInfo.Process.EnableRaisingEvents = true;
                    sessionInfo.Process.Exited += Process_Exited;
                    instances.Add(sessionInfo);
                    return true;
                }
                else {
                    logger.ClientFormat("Es existiert bereits eine sichtbare Session mit dieser Konfiguration...");
                    logger.ClientFormat("Es existiert bereits eine Session mit dieser ID...");
                    // A visible session with identical settings and credentials is refused.
                    return false;
                }
            }
        }

        private void Process_Exited(object sender, EventArgs e) {
            SessionInfo exitedSession;
            // Only the lookup runs under the lock; RemoveInstance takes its own lock.
            lock (instances) exitedSession = instances.FirstOrDefault(x => x.Process == (System.Diagnostics.Process)sender);
            if (exitedSession != null) {
                logger.ClientFormat("Die Session mit PID {0} hat sich nicht ordentlich abgemeldet...", exitedSession.ProcessId);
                RemoveInstance(exitedSession);
            }
        }


        public void RemoveInstance(SessionInfo sessionInfo) {
            lock (instances) {
                // Über die Pipe kommt eine Kopie an, nicht der registrierte Eintrag
                SessionInfo found = instances.Contains(sessionInfo) ? sessionInfo : instances.FirstOrDefault(x => x.ProcessId == sessionInfo.ProcessId && x.Hidden == sessionInfo.Hidden);
                // List.Remove returns false when found is null or no longer listed, so the handler
                // is detached and the process disposed once per entry.
                if (instances.Remove(found)) {
                    found.Process.Exited -= Process_Exited;
                    found.Process.Dispose();
                }
                logger.ClientFormat("Die Session mit PID {0} ist beendet...", sessionInfo.ProcessId);
                // This check runs even when nothing was removed, so a removal call on an empty
                // list also ends the application.
                if (instances.Count == 0) {
                    logger.ClientFormat("Es sind keine Sessions mehr vorhanden, der Manager wird beendet...");
                    System.Windows.Forms.Application.Exit();
                }
                else {
                    logger.ClientFormat("Es sind aktuell {0} Sessions vorhanden.", instances.Count);
                }
            }
        }

        /// <summary>
        /// Returns an array snapshot of the visible sessions; hidden sessions are left out.
        /// </summary>
        public SessionInfo[] GetAllInstances() {
            lock (instances) {
                logger.Debug("Die Liste der Sessions wurde angefordert...");
                return instances.Where(x => !x.Hidden).ToArray();
            }
        }

        /// <summary>
        /// Searches hidden and visible sessions alike and returns null when no session has this
        /// process id.
        /// </summary>
        public SessionInfo GetInstanceByPid(int pid) {
            lock (instances) {
                return instances.FirstOrDefault(x => x.ProcessId == pid);
            }
        }

        public void ConvertIcon(string originalPath, string newPath, DateTime? timestamp, int width, int height, int originalWidth, int originalHeight) {
            try {
                logger.DebugFormat("Converting Image ({0}x{1}) '{2}'", width, height, originalPath);

                // FileMode.Create overwrites an existing file at newPath, and the using blocks
                // close the image and the stream before the timestamp is set.
                using (var img = System.Drawing.Image.FromFile(originalPath))
                using (var convertedImage = ResourceMultiSizeImage.ConvertImage(img, width, height, originalWidth, originalHeight, true))
                using (System.IO.Stream outStream = new System.IO.FileStream(newPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                    convertedImage.Save(outStream, System.Drawing.Imaging.ImageFormat.Png);
                }
                
                if (timestamp.HasValue) {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(newPath);
                    fileInfo.CreationTime = timestamp.Value;
                }

                logger.DebugFormat("Converted Image '{0}'", newPath);
            }
            catch (Exception ex) {
                // Failures are only logged; the caller is not told.
                logger.DebugFormatException(ex, "Converting Image Error '{0}'", originalPath);
            }
        }
    }
}
