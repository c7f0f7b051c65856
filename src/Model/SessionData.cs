/*
 * Holds what a client session knows, from the login through the server's features to the list of
 * screens received, with SessionInfo as the subset that crosses the manager's pipe.
 * GenerateSessionInfo copies the configuration, login and features into a new SessionInfo. The
 * manager process then keeps that SessionInfo through the operations of the IManager service
 * contract. The process handle is attached only on the manager's side, by SetProcess.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// What the manager knows of a running session; crosses the manager's pipe.
    /// </summary>
    [DataContract]
    public class SessionInfo
    {
        /// <summary>
        /// The [DataMember] properties form the data contract sent over the pipe; Process has no
        /// such attribute, so it does not cross and stays null on the receiving side.
        /// </summary>
        [DataMember] public int ProcessId { get; set; }
        [DataMember] public bool Hidden { get; set; }
        [DataMember] public ConfigClient ConfigClient { get; set; }
        [DataMember] public string LoginUserId { get; set; }
        [DataMember] public string LoginPassword { get; set; }
        [DataMember] public ServerFeature ServerFeatures { get; set; }

        /// <summary>
        /// The session's process, held on the manager's side only.
        /// </summary>
        public Process Process { get; private set; }

        /// <summary>
        /// The only way to set Process, which keeps the handle a manager-side addition rather than
        /// part of the contract.
        /// </summary>
        public void SetProcess(Process process)
        {
            this.Process = process;
        }
    }

    /// <summary>
    /// State of one client session, from the command line to the current screen.
    /// </summary>
    public class SessionData
    {
        public ConfigClient ConfigClient { get; set; }
        public string LoginUserId { get; set; }
        public string LoginPassword { get; set; }
        public bool LoginAlwaysPrompt { get; set; }
        public bool LoginManual { get; set; }
        /// <summary>
        /// Starts true, so a new session begins as a first sign-on until the login code clears it.
        /// </summary>
        public bool LoginFirstSignon { get; set; } = true;
        public string LoginProgram { get; set; }
        public string LoginFkt { get; set; }
        public string LoginLsf { get; set; }
        public string LoginRes { get; set; }
        public string LoginIdx { get; set; }
        public MaskFile LoginNcm { get; set; }
        public string ExtendedIndex { get; set; }

        public ServerFeature ServerFeatures { get; set; }
        public decimal SessionVersionElvazo { get; set; }
        public string SessionLibrary { get; set; }

        /// <summary>
        /// Get-only and never null; the view always works on the last entry, so it must hold at
        /// least one screen before a screen is built.
        /// </summary>
        public List<ScreenStructure> Screens { get; } = new List<ScreenStructure>();
        public List<string> Policy { get; set; }
        public ScreenStatus Status { get; set; }
        public ScreenMessage Message { get; set; }
        public string Command { get; set; }
        public string FileDownloadData { get; set; }
        public string DelayedDownload { get; set; }
        public bool DelayedDownloadPrompt { get; set; }
        public bool IsMultimediaFolderCleared { get; set; }

        /// <summary>
        /// Treats ServerFeature as flags and needs every bit of feature to be set: with A|B
        /// supported, A gives true and A|C gives false; a zero feature always gives true.
        /// </summary>
        public bool IsFeatureSupported(ServerFeature feature)
        {
            return (this.ServerFeatures & feature) == feature;
        }

        /// <summary>
        /// Copies only configuration, login and features; ProcessId and Hidden keep their defaults,
        /// and no Process is set.
        /// </summary>
        public SessionInfo GenerateSessionInfo()
        {
            return new SessionInfo
            {
                ConfigClient = this.ConfigClient,
                LoginUserId = this.LoginUserId,
                LoginPassword = this.LoginPassword,
                ServerFeatures = this.ServerFeatures
            };
        }
    }

    /// <summary>
    /// The manager's service over the named pipe (one per logon).
    /// </summary>
    [System.ServiceModel.ServiceContract]
    public interface IManager
    {
        [System.ServiceModel.OperationContract] void Ping();
        /// <summary>
        /// Takes the SessionInfo built by GenerateSessionInfo; RemoveInstance and GetInstanceByPid
        /// work on the same registered instances.
        /// </summary>
        [System.ServiceModel.OperationContract] bool RegisterInstance(SessionInfo sessionInfo);
        [System.ServiceModel.OperationContract] void RemoveInstance(SessionInfo sessionInfo);
        [System.ServiceModel.OperationContract] SessionInfo[] GetAllInstances();
        [System.ServiceModel.OperationContract] SessionInfo GetInstanceByPid(int pid);
        [System.ServiceModel.OperationContract] void ConvertIcon(string originalPath, string newPath, DateTime? timestamp, int width, int height, int originalWidth, int originalHeight);
    }
}
