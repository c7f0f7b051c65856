// Stand-in for the NDde library (DDE client), which no registry serves. These machines have no
// DDE server, so Connect always fails with DdeException, as it does on Windows when the tray's
// login controller is not running.
using System;

namespace NDde
{
    public class DdeException : Exception
    {
        public DdeException(string message) : base(message) { }
    }
}

namespace NDde.Client
{
    public class DdeClient : IDisposable
    {
        private readonly string service;
        private readonly string topic;

        public DdeClient(string service, string topic)
        {
            this.service = service;
            this.topic = topic;
        }

        public void Connect()
        {
            throw new DdeException(string.Format("Keine DDE-Verbindung zu '{0}' / '{1}' möglich.", service, topic));
        }

        public string Request(string item, int timeout)
        {
            throw new DdeException("Nicht verbunden.");
        }

        public void Disconnect()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace NDde.Server
{
}
