using ELVAZO.NetworkClient.Model;

namespace ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer
{
    /// <summary>
    /// The part of the container under a point, as Container.HitTest finds it.
    /// </summary>
    public enum Element
    {
        None,
        Cell,
        ColumnHeader,
        ColumnHeaderSizeGrip,
        ExpandingArea
    }

    /// <summary>
    /// Result of Container.HitTest: the element and the column, record and cell under the point.
    /// </summary>
    public class HitTestInfo
    {
        public Element Element { get; set; }

        public ScreenColumn Column { get; set; }

        public ScreenRecord Record { get; set; }

        public ScreenCell Cell { get; set; }
    }
}
