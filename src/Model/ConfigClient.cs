/*
 * Data classes for the login dialog and the presentation settings. ConfigClient is a DataContract,
 * so only its [DataMember] properties take part in data contract serialization, and XmlIgnore
 * keeps PresentationConfig and ActiveSessions out of XML serialization. ConfigPresentation and
 * ConfigPresentationMask read and write their properties through Get and Set of the base
 * ConfigBaseSpecific, with the property name as key; the plain auto-properties at the end of
 * ConfigPresentation do not use that store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// A server configuration of the login dialog; stored in logininfo.xml and sent to the manager.
    /// </summary>
    [DataContract]
    public class ConfigClient
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string ServerAddress { get; set; }
        [DataMember] public int Port { get; set; }
        [DataMember] public string Library { get; set; }
        [DataMember] public bool UseSsl { get; set; }
        [DataMember] public string LastUserId { get; set; }
        [DataMember] public DateTime LastUsedDate { get; set; }

        /// <summary>
        /// Run-time state of the session, neither in logininfo.xml nor on the pipe.
        /// </summary>
        [XmlIgnore] public ConfigPresentation PresentationConfig { get; set; }

        /// <summary>
        /// Returns null when Name is unset.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }

    public class LoginInformation
    {
        /// <summary>
        /// Starts as an empty list, but the public setter can still replace it with null.
        /// </summary>
        public List<ConfigClient> Configurations { get; set; } = new List<ConfigClient>();
        /// <summary>
        /// Get-only and always created, so callers add sessions to this list rather than replacing
        /// it.
        /// </summary>
        [XmlIgnore] public List<SessionInfo> ActiveSessions { get; } = new List<SessionInfo>();
        public ConfigClient LastUsedConfiguration { get; set; }
    }

    public class ConfigPresentation : ConfigBaseSpecific
    {
        public string FontNormal { get { return Get<string>(); } set { Set(value); } }
        public string FontFixed { get { return Get<string>(); } set { Set(value); } }
        public float FontSizeDelta { get { return Get<float>(); } set { Set(value); } }
        public string RecognitionText { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Nullable, so an unset recognition colour reads as null instead of an empty Color.
        /// </summary>
        public Color? RecognitionColor { get { return Get<Color?>(); } set { Set(value); } }
        public string FullscreenDevice { get { return Get<string>(); } set { Set(value); } }
        public bool UseUniformSizes { get { return Get<bool>(); } set { Set(value); } }
        /// <summary>
        /// Passes 1 as the default, so an unset filter index reads as 1 instead of 0.
        /// </summary>
        public int LastUsedFileMakerFilterIndex { get { return Get(1); } set { Set(value); } }
        public string LastUsedFileMakerPath { get { return Get<string>(); } set { Set(value); } }
        public string LastUsedFileMakerPathDat { get { return Get<string>(); } set { Set(value); } }
        public string LastUsedSavePath { get { return Get<string>(); } set { Set(value); } }
        public ConfigOSP OSPConfig { get { return Get<ConfigOSP>(); } set { Set(value); } }

        // session state, not part of the stored configuration
        public bool[] InvalidCharMask { get; set; }
        /// <summary>
        /// Starts as an empty array, so reading it before any recent items are set gives no entries
        /// instead of null.
        /// </summary>
        public MenufileItem[] MenuRecents { get; set; } = new MenufileItem[0];
    }

    public class ConfigPresentationMask : ConfigBaseSpecific
    {
        public int ContainerSize { get { return Get<int>(); } set { Set(value); } }
        public int[] ColumnOrders { get { return Get<int[]>(); } set { Set(value); } }
        public int[] ColumnSizes { get { return Get<int[]>(); } set { Set(value); } }
        public bool ExpandRecords { get { return Get<bool>(); } set { Set(value); } }
        public int RefreshTimer { get { return Get<int>(); } set { Set(value); } }
        public int NumberOfColumns { get { return Get<int>(); } set { Set(value); } }
        public int NumberOfRows { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Unset size and position read as the default Size and Point, both zero.
        /// </summary>
        public Size WindowSize { get { return Get<Size>(); } set { Set(value); } }
        public Point WindowPosition { get { return Get<Point>(); } set { Set(value); } }
        public int ContentWidth { get { return Get<int>(); } set { Set(value); } }
        public int ContentHeight { get { return Get<int>(); } set { Set(value); } }
        public int Fenstermodus { get { return Get<int>(); } set { Set(value); } }
        public bool AutoHide { get { return Get<bool>(); } set { Set(value); } }
        /// <summary>
        /// An unset value reads as 0, which is neither SmallIcons (1) nor LargeIcons (2).
        /// </summary>
        public MenuDisplayMode DisplayMode { get { return Get<MenuDisplayMode>(); } set { Set(value); } }
        public bool OpenGroups { get { return Get<bool>(); } set { Set(value); } }
        public bool MinimizeToSystray { get { return Get<bool>(); } set { Set(value); } }
        public string LastUsedFileMakerFile { get { return Get<string>(); } set { Set(value); } }
    }
}
