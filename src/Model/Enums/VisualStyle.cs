/*
 * Visual theme with explicit values, so an unset style means Default (zero).
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum VisualStyle
    {
        Default = 0,
        Classic = 1,
        Metro = 2
    }
}
