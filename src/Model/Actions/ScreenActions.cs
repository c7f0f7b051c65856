using System.IO;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model.Actions
{
    /// <summary>
    /// Was die Anzeige oder der Controller dem Adapter als Antwort auf einen Bildschirm zurückgibt.
    /// </summary>
    public abstract class ScreenAction
    {
    }

    /// <summary>
    /// Freigabe des Bildschirms: die Felddaten stehen in den ScreenField.Data des Bildschirms;
    /// optional mit der gedrückten Funktionstaste oder dem gestarteten Menüpunkt.
    /// </summary>
    public class EnterAction : ScreenAction
    {
        public string FunctionKey { get; set; }
        public MenufileItem MenuItem { get; set; }
    }

    /// <summary>
    /// Der Adapter soll die Datei FileName vom Server in TargetStream schreiben.
    /// </summary>
    public class LoadBinaryFileAction : ScreenAction
    {
        public string FileName { get; set; }
        public Stream TargetStream { get; set; }
    }

    /// <summary>
    /// Ergebnis eines Dateidialogs.
    /// </summary>
    public class DialogAction : ScreenAction
    {
        public string File { get; set; }
        public int FilterIndex { get; set; }
    }

    /// <summary>
    /// Antwort auf eine Meldung.
    /// </summary>
    public class MessageAction : ScreenAction
    {
        public MessageAnswer Answer { get; set; }
    }
}
