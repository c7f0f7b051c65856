namespace ELVAZO.NetworkClient.Model.Enums
{
    /// <summary>
    /// Markiert die Verarbeitung von Satzlisten auf der Clientseite anhand der Satzlisteninformationen. Letztendlich ist auch eine Serverunterstützung notwendig.
    /// </summary>
    public enum RecordActionMarkierung
    {
        /// <summary>
        /// Einzelsatz mit eigener ActionId
        /// </summary>
        Einzelrecord,
        /// <summary>
        /// Der erste Satz einer von mehreren Sätzen
        /// </summary>
        ErsterVonMehreren,
        /// <summary>
        /// Der nachfolgende Satz einer von mehreren Sätzen
        /// </summary>
        NachfolgenderVomMehreren
    }
}
