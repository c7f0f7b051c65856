/*
 * Field alignments with explicit, non-sequential values, so stored or cast numbers must match
 * these values and not member order.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum ScreenCanvasFieldAlignment
    {
        Links = 76,
        Anfuegen = 65,
        Zusammen = 90,
        Rechts = 82,
        Vorzeichen = 86
    }
}
