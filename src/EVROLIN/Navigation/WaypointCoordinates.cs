/*
 * Sealed subclass of WorldMap.TypedCoordinateTag with no members of its own.
 */
namespace EVROLIN.Navigation
{
    public sealed class WaypointCoordinates : WorldMap.TypedCoordinateTag
    {
    }
}
