/*
 * Object model of a menu file. Groups and program items form a tree through the Entries list that
 * every entry has, and Menufile is the root group that also holds the version from the file's
 * first line. The classes are marked Serializable, but the icon backing fields are NonSerialized,
 * so after deserialization every icon is null and has to be set again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Eintrag der Menudatei (MNU/SUB/DIV-Gruppe oder ITM-Programm).
    /// </summary>
    [Serializable]
    public abstract class MenufileEntry
    {
        public string Beschreibung { get; set; }
        public int IconNummer { get; set; }
        /// <summary>
        /// Get-only and never null; an item has this list too, even though it is a leaf.
        /// </summary>
        public List<MenufileEntry> Entries { get; } = new List<MenufileEntry>();

        public override string ToString()
        {
            return this.Beschreibung;
        }
    }

    [Serializable]
    public class MenufileGroup : MenufileEntry
    {
        [field: NonSerialized]
        public ResourceIcon IconOpen { get; set; }
        [field: NonSerialized]
        public ResourceIcon IconClosed { get; set; }
    }

    [Serializable]
    public class MenufileGroupRecent : MenufileGroup
    {
        /// <summary>
        /// The caption is fixed by the constructor, though the public setter can still change it.
        /// </summary>
        public MenufileGroupRecent() { this.Beschreibung = "Zuletzt verwendet"; }
    }

    [Serializable]
    public class MenufileGroupFavoriten : MenufileGroup
    {
        public MenufileGroupFavoriten() { this.Beschreibung = "Favoriten"; }
    }

    [Serializable]
    public class MenufileItem : MenufileEntry
    {
        public string Program { get; set; }
        public string ProgramMode { get; set; }
        public string Ubidx { get; set; }
        [field: NonSerialized]
        public ResourceIcon Icon { get; set; }
    }

    /// <summary>
    /// Die Menudatei als Ganzes: ihre erste Zeile ist die Version, dann die Gruppen.
    /// </summary>
    [Serializable]
    public class Menufile : MenufileGroup
    {
        /// <summary>
        /// A separate icon from the IconOpen and IconClosed inherited from MenufileGroup.
        /// </summary>
        [field: NonSerialized]
        public ResourceIcon Icon { get; set; }
        public MenufileVersion Version { get; set; }
    }

    [Serializable]
    public class MenufileVersion
    {
        /// <summary>
        /// The setter is private, so Text can only be set by Parse.
        /// </summary>
        public string Text { get; private set; }

        public static MenufileVersion Parse(string line)
        {
            // Only null is rejected; an empty or blank line gives a version whose Text is "" after
            // trimming.
            if (line == null) throw new InvalidDataException("Die Menudatei ist leer.");
            return new MenufileVersion { Text = line.Trim() };
        }

        public override string ToString()
        {
            return this.Text;
        }
    }

    /// <summary>
    /// Inhalt einer .ncm Bildschirmmaskendatei.
    /// </summary>
    public class MaskFile
    {
        public string ProgramName { get; set; }
        public string MaskName { get; set; }
        /// <summary>
        /// Get-only dictionary with the default comparer, so field names are matched
        /// case-sensitively.
        /// </summary>
        public Dictionary<string, string> FieldData { get; } = new Dictionary<string, string>();
    }
}
