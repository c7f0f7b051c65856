/*
 * Column alignments numbered from zero, so an unset alignment means Left.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum ScreenColumnAlignment
    {
        Left,
        Center,
        Right
    }
}
