namespace ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer
{
    /// <summary>
    /// Layout state of one record; sub-records are visible only while their parent is expanded.
    /// </summary>
    internal class RecordInfo
    {
        public int CurrentHeight { get; set; }

        public bool Expanded { get; set; }

        public bool IsSubRecord { get; set; }

        public bool IsVisible { get; set; }

        public bool Selected { get; set; }
    }
}
