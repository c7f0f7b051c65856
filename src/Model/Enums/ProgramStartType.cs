/*
 * Screen start modes numbered from zero, so an unset value means START_DISPLAY.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum ProgramStartType
    {
        START_DISPLAY,
        START_DISPLAY_SELECT,
        START_UPDATE_SELECT,
        START_UPDATE
    }
}
