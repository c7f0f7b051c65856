using System;

namespace ELVAZO.NetworkClient.Model.Enums
{
    /// <summary>
    /// Dient der Abfrage der verfï¿½gbaren Servermerkmale.
    /// </summary>
    [Flags]
    public enum ServerFeature : long
    {
        /// <summary>
        /// Alle Merkmale deaktivieren.
        /// </summary>
        None = 0,

        /// <summary>
        /// Verwendung des serverseitigen Ablagespeichers.
        /// </summary>
        ServerStorage = 0x1,

        /// <summary>
        /// Download von Bildern aus dem Web ist aktiviert.
        /// </summary>
        WebImageDownload = 0x2,

        /// <summary>
        /// Das Hauptmenï¿½ wird nicht verwendet und somit auch deaktiviert.
        /// </summary>
        NoMenuProgram = 0x200000000
    }
}
