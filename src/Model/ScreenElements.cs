/*
 * Describes on-screen elements as a tree in which each element holds a child list, a name, a
 * position and a Containable flag that only subclasses can set. Task-group items add a command, an
 * icon resource and a Ubidx value. Function buttons add display text, a shortcut, a Shift flag, a
 * numeric icon code, and flags for always showing the button and for opening a popup. The
 * additional-function type adds nothing to the function button. ToString overrides supply display
 * labels for lists and debugging.
 */
using System;
using System.Collections.Generic;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    #region Base Objects
    /// <summary>
    /// The attribute allows binary serialization of the element and its child list. It is not
    /// inherited, so each subclass carries it too. Cached images and local settings are left out.
    /// </summary>
    [Serializable]
    public abstract class ScreenElement
    {
        /// <summary>
        /// Liste der Unterelemente
        /// </summary>
        public List<ScreenElement> Elements { get; private set; }
        /// <summary>
        /// kann der Container bearbeitet werden
        /// </summary>
        public bool Containable { get; protected set; }
        /// <summary>
        /// interner eindeutiger Bezeichner. Wird von der lokalen Oberfläche verwendet
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Position des optischen Teils
        /// </summary>
        public Position Position { get; set; }

        protected ScreenElement()
        {
            // The child list is created once here and only its contents change afterwards, because
            // the setter is private.
            this.Elements = new List<ScreenElement>();
        }
        public override string ToString()
        {
            // A null or empty name shows a placeholder, so unnamed elements still have a readable
            // label.
            return string.IsNullOrEmpty(this.Name) ? "<unbenannt>" : this.Name;
        }
    }
    #endregion

    #region Screen Items
    /// <summary>
    /// Funktions-Item in der Aufgabengruppen-Bildschirm
    /// Stellt ein Button mit ein Mehrzeilige Text, sowie eine Funktion dar
    /// </summary>
    [Serializable]
    public class ScreenAufgabengruppenItem : ScreenElement
    {
        /// <summary>
        /// This override uses its own auto-property, so values set through this type do not use the
        /// base property's storage.
        /// </summary>
        public override string Name { get; set; }
        public string Befehl { get; set; }
        public string Ubidx { get; set; }
        [field: NonSerialized]
        public ResourceIcon Icon { get; set; }

        public override string ToString()
        {
            // Unlike the base class, this returns Name as it is, null included, with no
            // placeholder.
            return this.Name;
        }
    }
    #endregion

    #region FunktionsItems
    /// <summary>
    /// Informationen über ein Funktion-Button im Kopf des Bildschirmes
    /// </summary>
    [Serializable]
    public class ScreenFunction : ScreenElement
    {
        public override string Name { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Kurzwahlcode für die Tastatur
        ///         Inhalt Feld ^W0095 
        ///         Inhalt 0 = Result.ECS139Message
        ///                1-3 = als HEX oder DEC 
        ///                     einlesen und 
        ///                     umwandeln
        ///         Wert Feld0=W0095 
        ///              4-6 = als HEX oder DEC 
        ///                     einlesen und 
        ///                     umwandeln
        /// </summary>
        public string Shortcut { get; set; }

        /// <summary>
        /// ist Shift ein Teil der Tastenkombination
        /// </summary>
        public bool Shift { get; set; }

        /// <summary>
        /// Icon-Code (wenn 0 von Innenwähltafel einlesen und umwandeln) 
        /// ^R3580      # Code für P-Funktionstasten
        /// </summary>
        public short Icon { get; set; }

        /// <summary>
        /// immer anzeigen
        /// false = nur wenn Innenwählvorgang, 
        /// true = immer
        /// </summary>
        public bool DisplayAlways { get; set; }

        /// <summary>
        /// soll ein Popup geöffnet werden
        /// </summary>
        public bool IsPopup { get; set; }

        public override string ToString()
        {
            // Example: Name "F1", Text "Suche" and IsPopup false give "F1: Suche[Function]". With
            // an empty Name, only the text and the tag remain.
            return ((string.IsNullOrEmpty(this.Name) ? "" : this.Name + ": ") + this.Text + (this.IsPopup ? "[Popup]" : "[Function]"));
        }
    }

    /// <summary>
    /// Funktionsbuttons
    /// - Nachrichten heranholen
    /// - GeoControl
    /// - Personensuche
    /// - K2K
    /// </summary>
    [Serializable]
    public class ScreenFunctionAdditional : ScreenFunction
    {
    }
    #endregion
}
