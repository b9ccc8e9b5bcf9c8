/*
 * Selects whether a distance counts grid cells or meters.
 */
namespace EVROLIN.Navigation
{
    public enum DistanceUnit
    {
        Cells,
        Meters,
    }
}
