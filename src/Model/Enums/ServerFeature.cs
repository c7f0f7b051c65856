using System;

namespace ELVAZO.NetworkClient.Model.Enums
{
    /// <summary>
    /// Dient der Abfrage der verfügbaren Servermerkmale.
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
        /// Das Hauptmenü wird nicht verwendet und somit auch deaktiviert.
        /// </summary>
        NoMenuProgram = 0x200000000,

        /// <summary>
        /// Die Konfiguration wird vom Server verwaltet (keine VB6 Registry).
        /// </summary>
        Config = 0x4,

        /// <summary>
        /// Bilder aus dem IFS werden als Web-Ressource geladen.
        /// </summary>
        IFS_IMAGE = 0x8,

        /// <summary>
        /// Zusätzliche Programminformationen (Network Client 1.3).
        /// </summary>
        ADDITIONAL_PROGRAM_INFO = 0x10
    }
}
