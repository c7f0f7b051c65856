/*
 * Cell text effects numbered from zero, so an unset effect means None.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum ScreenCellEffect
    {
        None,
        Bold,
        Italic,
        StrikeThru
    }
}
