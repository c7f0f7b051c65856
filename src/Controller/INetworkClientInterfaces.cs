/*
 * Declares the three parts of a session: a controller that holds an adapter and a view, an adapter
 * that runs the server session and raises events for what the server asks, and a view that shows
 * the session and answers each request with a ScreenAction. Events and view methods all pass the
 * same SessionData, so one object describes the session to all three parts. Several adapter event
 * args have a writable property for the handler's answer, such as a container size, an extended
 * index, a screen action or a stream.
 */
using System;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Controller
{
    /// <summary>
    /// Steuert eine Session zwischen Adapter (Server) und Anzeige.
    /// </summary>
    public interface INetworkClientController
    {
        /// <summary>
        /// Each controller event passes NetworkClientEventArgs, so a handler sees only the
        /// session's SessionData and gives nothing back through the args.
        /// </summary>
        event EventHandler<NetworkClientEventArgs> Closing;
        event EventHandler<NetworkClientEventArgs> LoggedOn;
        event EventHandler<NetworkClientEventArgs> LoginCanceled;
        event EventHandler<NetworkClientEventArgs> BeforeSendingFields;
        event EventHandler<NetworkClientEventArgs> BeforePaintingScreen;

        /// <summary>
        /// Adapter and View are settable, so the controller reaches the server and the screen only
        /// through whatever implementations are assigned here.
        /// </summary>
        INetworkClientAdapter Adapter { get; set; }
        INetworkClientView View { get; set; }

        void StartProgram(string commandLine);
        /// <summary>
        /// The second overload takes the same parameters plus fixIndex.
        /// </summary>
        void StartProgramParm(string pgmName, ProgramStartType startType, byte lstFkt);
        void StartProgramParm(string pgmName, ProgramStartType startType, byte lstFkt, string fixIndex);
    }

    /// <summary>
    /// Die Verbindung zum Terminalserver: führt die Session und meldet, was der Server verlangt.
    /// </summary>
    public interface INetworkClientAdapter
    {
        /// <summary>
        /// These events carry args subclasses with settable fields, such as InvalidCharMask,
        /// ContainerSize, ExtendedIndex, Action, TargetString and BinaryStream, where a handler
        /// puts its answer.
        /// </summary>
        event EventHandler<InvalidCharSetEventArgs> InvalidCharSetEvent;
        event EventHandler<ContainerSizeRequestedEventArgs> ContainerSizeRequestedEvent;
        event EventHandler<ExtendedIndexRequestedEventArgs> ExtendedIndexRequestedEvent;
        event EventHandler<RequestScreenEventArgs> RequestScreenEvent;
        event EventHandler<NetworkClientEventArgs> ShowStatusEvent;
        event EventHandler<NetworkClientEventArgs> LoggedOn;
        event EventHandler<NetworkClientEventArgs> ExecuteCommand;
        event EventHandler<NetworkClientEventArgs> ClearRememberedLogin;
        event EventHandler<NetworkClientEventArgs> PolicyReceived;
        event EventHandler<ReplaceVarsEventArgs> ReplaceVars;
        event EventHandler<NetworkClientEventArgs> FileDownloadStarted;
        event EventHandler<NetworkClientEventArgs> FileDownloadRecordReceived;
        event EventHandler<FileDownloadCompletedEventArgs> FileDownloadCompleted;
        event EventHandler<CreateShellLinkEventArgs> CreateShellLink;
        event EventHandler<BinaryFileLoadedEventArgs> BinaryFileLoaded;
        event EventHandler<BinaryFileRequestedEventArgs> BinaryFileRequested;
        event EventHandler<NetworkClientEventArgs> SaveConfig;

        /// <summary>
        /// Meldet an und führt die Session bis zu ihrem Ende; wirft LoginFailedException bei falscher Anmeldung.
        /// </summary>
        void RunTerminalServerSession(SessionData sessionData);
    }

    /// <summary>
    /// Die Anzeige einer Session.
    /// </summary>
    public interface INetworkClientView
    {
        /// <summary>
        /// Ersetzt die Variablen der Befehlszeile einer externen Anwendung, bevor die Anzeige sie startet.
        /// </summary>
        event EventHandler<ReplaceVarsEventArgs> ReplaceVars;

        void Init(SessionData sessionData);
        void Uninit();
        void DisplayError(SessionData sessionData, string message);
        /// <summary>
        /// Returns a ScreenAction rather than the login data itself, so the view's answer can be
        /// any of the action types.
        /// </summary>
        ScreenAction RequestLoginData(LoginInformation loginInformation, SessionData sessionData);
        void ShowStatus(SessionData sessionData);
        /// <summary>
        /// The int result has the same type as ContainerSizeRequestedEventArgs.ContainerSize.
        /// </summary>
        int BuildScreenAndCalcContainerSize(SessionData sessionData);
        ScreenAction RequestScreen(SessionData sessionData);
        ScreenAction ShowDialog(SessionData sessionData, ScreenDialogSave dialog);
    }
}
