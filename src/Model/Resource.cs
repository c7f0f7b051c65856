/*
 * Represents a named file in an on-disk cache and keeps one shared instance per name in a static
 * list, so every caller asking by the same name gets the same object. LoadInfo maps the name to a
 * path under TempPath and reads whether the file exists, its creation time and its length.
 * GetStream and UpdateCache call LoadInfo first when no path has been resolved yet. UpdateCache
 * writes the bytes, optionally stamps the creation time, refreshes the info and then sets Status
 * to NewData. The Status setter raises StateChanged on every assignment and also raises Reload
 * when the value is NewData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// hält Daten (Pfade,Samples etc.) eines Resources)
    /// </summary>
    public class Resource
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region events

        // Zustand hat sich geändert
        public event EventHandler StateChanged;
        /// <summary>
        /// This runs on every Status assignment, even when the new value equals the old one.
        /// </summary>
        protected virtual void OnStateChanged()
        {
            if (StateChanged != null) StateChanged(this, EventArgs.Empty);
        }

        // Datei im Cache wurde Upgedated
        public event EventHandler Reload;
        protected virtual void OnReload()
        {
            if (Reload != null) Reload(this, EventArgs.Empty);
        }
        #endregion

        #region Properties

        // Name bzw Id der Funktion
        public string Name { get; protected set; }
        // Pfad zu den Temp-Daten
        public string TempPath { get; set; }
        // kompletter Pfad
        public string FullPath { get; set; }
        // Pfad ist vorhanden
        public bool Exists { get; set; }
        // Timestamp des Resources
        public System.DateTime? Timestamp { get; set; }
        // Größe des Resources
        public long? Length { get; protected set; }
        // Provider, auf denen die Datei vorhanden ist. '_' für Cache
        public string Origin { get; set; }
        // Status
        AsyncResourceStatus status = AsyncResourceStatus.None;
        /// <summary>
        /// For NewData, StateChanged fires before Reload, and the new status is already stored when
        /// either handler runs.
        /// </summary>
        public AsyncResourceStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                OnStateChanged();
                if (status == AsyncResourceStatus.NewData)
                {
                    OnReload();
                }
            }
        }
        #endregion

        /// <summary>
        /// globale Liste bereits bekannter Funktions-Konfigurationen
        /// </summary>
        protected static List<Resource> allResources = new List<Resource>();

        /// <summary>
        /// Instances are created only through GetResource or a subclass, which keeps one registered
        /// object per name.
        /// </summary>
        protected Resource() { }

        /// <summary>
        /// Ermittelt die Konfiguration einer bereits bekannten Funktion. 
        /// Wenn keine vorhanden, dann wird eine neue erstellt.
        /// </summary>
        /// <param name="name">Name der Funktion</param>
        /// <returns></returns>
        public static Resource GetResource(string name)
        {
            // Without a TempPath, LoadInfo resolves nothing, so FullPath stays unset and Exists
            // stays false until TempPath is assigned.
            return GetResource(name, null);
        }
        /// <summary>
        /// Ermittelt die Konfiguration einer bereits bekannten Funktion. 
        /// Wenn keine vorhanden, dann wird eine neue erstellt.
        /// </summary>
        /// <param name="name">Name der Funktion</param>
        /// <returns></returns>
        public static Resource GetResource(string name, string tempPath)
        {
            // The lookup matches on Name alone across the shared list, which also holds subclass
            // instances. A name first registered as an icon or image resource therefore comes back
            // as that object. The tempPath argument is used only when a new entry is created, and
            // an existing entry keeps its own TempPath.
            Resource item = allResources.FirstOrDefault(x => x.Name == name);
            if (item == null)
            {
                item = new Resource();
                item.Name = name;
                item.TempPath = tempPath;
                allResources.Add(item);
            }
            return item;
        }

        #region File Functions
        /// <summary>
        /// Resource-Datei im Cache laden
        /// </summary>
        public void LoadInfo()
        {
            // nur aus Cache auflösen wenn ein Temp Path angegeben wurde
            if (!string.IsNullOrEmpty(TempPath))
            {
                // When TempPath is empty, FullPath, Exists, Timestamp and Length keep whatever
                // values they already had.
                string fileName = Name;
                // fühender Slash soll Cache nicht spalten
                if (fileName.StartsWith("/")) fileName = fileName.Substring(1);
                FullPath = Path.Combine(TempPath, fileName);
                Exists = File.Exists(FullPath);

                if (Exists)
                {
                    try
                    {
                        var fiTarget = new FileInfo(FullPath);
                        // Timestamp is the creation time, which UpdateCache can set explicitly, so
                        // other code compares it against the source file's Timestamp.
                        Timestamp = fiTarget.CreationTime;
                        Length = fiTarget.Length;
                    }
                    catch (Exception ex)
                    {
                        logger.DebugFormatException(ex, "Datei im Cache '{0}' ist fehlerhaft.", Name);
                        // If the file's info cannot be read, the cached copy is deleted and marked
                        // missing, so a later UpdateCache can write a replacement.
                        File.Delete(FullPath);
                        Exists = false;
                    }
                }
            }
        }

        /// <summary>
        /// liefert einen Stream der Datei
        /// </summary>
        /// <returns></returns>
        public Stream GetStream()
        {
            // Info laden falls nicht bereits aus Cache erfolgt
            if (string.IsNullOrEmpty(FullPath)) LoadInfo();

            // The method returns null when the file is absent. The caller owns the returned stream
            // and must dispose it. FileShare.Read lets other readers open the same cached file at
            // the same time.
            if (Exists)
            {
                try
                {
                    return new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex)
                {
                    logger.DebugFormatException(ex, "Datei im Cache '{0}' ist fehlerhaft.", Name);
                    Exists = false;
                    // Setting Error raises StateChanged but not Reload.
                    Status = AsyncResourceStatus.Error;
                }
            }
            return null;
        }
        /// <summary>
        /// Daten in den Cache schreiben
        /// </summary>
        /// <param name="data"></param>
        public void UpdateCache(byte[] data)
        {
            // Without a timestamp, the creation time is whatever the file system assigns when the
            // file is written.
            UpdateCache(data, null);
        }
        /// <summary>
        /// Daten in den Cache schreiben
        /// </summary>
        /// <param name="data"></param>
        public void UpdateCache(byte[] data, System.DateTime? newTimestamp)
        {
            // Info laden falls nicht bereits aus Cache erfolgt
            if (string.IsNullOrEmpty(FullPath)) LoadInfo();

            try
            {
                // If no TempPath was set, FullPath remains unset, the directory creation throws,
                // and Status becomes Error.
                var ziel = FullPath;
                var ordner = Path.GetDirectoryName(ziel);

                // Ordner erzeugen falls noch nicht vorhanden
                if (!Directory.Exists(ordner))
                {
                    Directory.CreateDirectory(ordner);
                }

                // Datei erstellen bzw. ersetzen
                using (var stream = new FileStream(ziel, FileMode.Create, FileAccess.Write))
                {
                    // FileMode.Create truncates an existing file, so no tail of older, longer
                    // content remains after the new bytes.
                    stream.Write(data, 0, data.Length);
                }
                if (newTimestamp.HasValue)
                {
                    // Zeitstempel setzen
                    var fiTarget = new FileInfo(ziel);
                    // LoadInfo below reads this value back into Timestamp.
                    fiTarget.CreationTime = newTimestamp.Value;
                }
                // Aktualisierte Infos
                LoadInfo();
                // NewData is assigned last, so Reload handlers run only after the file and its
                // info are up to date.
                Status = AsyncResourceStatus.NewData;
            }
            catch (Exception ex)
            {
                logger.DebugFormatException(ex, "Eine Datei konnte nicht in den Cache geschrieben werden. '{0}'", Name);
                Status = AsyncResourceStatus.Error;
            }
        }
        #endregion
    }

}
