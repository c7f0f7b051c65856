/*
 * Event args passed between adapter, controller and view. Every class carries the session's
 * SessionData, fixed when it is constructed. Most subclasses add either input for the handler,
 * such as a file name or a source string, or a settable property where the handler puts its
 * result. FileDownloadParameter groups the values of one download and is handed on through
 * FileDownloadCompletedEventArgs.
 */
using System;
using System.IO;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;

namespace ELVAZO.NetworkClient.Events
{
    /// <summary>
    /// Ereignis einer Session zwischen Adapter, Controller und Anzeige.
    /// </summary>
    public class NetworkClientEventArgs : EventArgs
    {
        public NetworkClientEventArgs(SessionData sessionData)
        {
            SessionData = sessionData;
        }

        /// <summary>
        /// The private setter means SessionData can only be set through the constructor.
        /// </summary>
        public SessionData SessionData { get; private set; }
    }

    public class InvalidCharSetEventArgs : NetworkClientEventArgs
    {
        public InvalidCharSetEventArgs(SessionData sessionData) : base(sessionData) { }
        /// <summary>
        /// Has the same bool[] type as ConfigPresentation.InvalidCharMask, which holds the mask as
        /// session state.
        /// </summary>
        public bool[] InvalidCharMask { get; set; }
    }

    public class ContainerSizeRequestedEventArgs : NetworkClientEventArgs
    {
        public ContainerSizeRequestedEventArgs(SessionData sessionData) : base(sessionData) { }
        public int ContainerSize { get; set; }
    }

    public class ExtendedIndexRequestedEventArgs : NetworkClientEventArgs
    {
        public ExtendedIndexRequestedEventArgs(SessionData sessionData) : base(sessionData) { }
        public string ExtendedIndex { get; set; }
    }

    public class RequestScreenEventArgs : NetworkClientEventArgs
    {
        public RequestScreenEventArgs(SessionData sessionData) : base(sessionData) { }
        public bool CanRetrieveAdditionalData { get; set; }
        /// <summary>
        /// Holds one of the ScreenAction subclasses, for example EnterAction or
        /// LoadBinaryFileAction, and is null until a handler sets it.
        /// </summary>
        public ScreenAction Action { get; set; }
    }

    public class ReplaceVarsEventArgs : NetworkClientEventArgs
    {
        public ReplaceVarsEventArgs(SessionData sessionData) : base(sessionData) { }
        public string SourceString { get; set; }
        /// <summary>
        /// Kept separate from SourceString, so a handler that sets nothing leaves TargetString null
        /// rather than a copy of the source.
        /// </summary>
        public string TargetString { get; set; }
        public ScreenStructure CurrentScreen { get; set; }
        public ScreenRecord CurrentRecord { get; set; }
    }

    /// <summary>
    /// Parameter eines F12-Downloads.
    /// </summary>
    public class FileDownloadParameter
    {
        public string Listenvariante { get; set; }
        public string Zieldatei { get; set; }
        public string ProgrammName { get; set; }
    }

    public class FileDownloadCompletedEventArgs : NetworkClientEventArgs
    {
        public FileDownloadCompletedEventArgs(SessionData sessionData) : base(sessionData) { }
        public FileDownloadParameter FileDownloadParameter { get; set; }
    }

    public class CreateShellLinkEventArgs : NetworkClientEventArgs
    {
        public CreateShellLinkEventArgs(SessionData sessionData) : base(sessionData) { }
        public string FileName { get; set; }
    }

    public class BinaryFileLoadedEventArgs : NetworkClientEventArgs
    {
        public BinaryFileLoadedEventArgs(SessionData sessionData) : base(sessionData) { }
        public string FileName { get; set; }
    }

    public class BinaryFileRequestedEventArgs : NetworkClientEventArgs
    {
        public BinaryFileRequestedEventArgs(SessionData sessionData) : base(sessionData) { }
        public string FileName { get; set; }
        public bool Convert { get; set; }
        /// <summary>
        /// Null until a handler sets it; these args neither own nor dispose the stream.
        /// </summary>
        public Stream BinaryStream { get; set; }
    }
}
