using System;

namespace ELVAZO.NetworkClient.Exceptions
{
    /// <summary>
    /// Fehler des Netzwerkclients, mit dem auslösenden Fehler.
    /// </summary>
    public class NetworkClientException : Exception
    {
        public NetworkClientException(string message) : base(message) { }
        public NetworkClientException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Der Server hat die Anmeldung abgelehnt; der Controller fragt die Anmeldung erneut ab.
    /// </summary>
    public class LoginFailedException : NetworkClientException
    {
        public LoginFailedException(string message) : base(message) { }
    }

    /// <summary>
    /// Das Programm auf dem Server ist abgebrochen; die Session endet.
    /// </summary>
    public class RemoteProcessException : NetworkClientException
    {
        public RemoteProcessException(string message) : base(message) { }
    }

    /// <summary>
    /// Eine Datei fehlt im Cache der Session.
    /// </summary>
    public class NotInCacheException : NetworkClientException
    {
        public NotInCacheException(string message) : base(message) { }
        public NotInCacheException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Die Befehlszeile des Programmstarts ist ungültig.
    /// </summary>
    public class ParseCommandLineException : NetworkClientException
    {
        public ParseCommandLineException(string message, Exception innerException) : base(message, innerException) { }
    }
}
