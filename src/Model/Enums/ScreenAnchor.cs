/*
 * Screen layout edges numbered from zero, so an unset anchor means Top.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum ScreenAnchor
    {
        Top,
        Bottom,
        Left,
        Right
    }
}
