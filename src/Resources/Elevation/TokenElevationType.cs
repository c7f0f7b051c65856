/*
 * Names the three token elevation kinds, numbered 1, 2 and 3.
 */
using System.Security.Principal;

namespace ELVAZO.NetworkClient.Resources.Elevation
{
    public enum TokenElevationType
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited,
    }
}
