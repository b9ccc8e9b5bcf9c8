/*
 * Bit flags for a navigation cell's state; each value is a distinct bit, so several combine with
 * bitwise OR.
 */
using System;

namespace EVROLIN.Navigation
{
    [Flags]
    public enum CellFlags
    {
        None = 0,
        Undiscovered = 1 << 0,
        ShallowWater = 1 << 1,
        DeadEnd = 1 << 2,
        Vegetation = 1 << 3,
        Hideout = 1 << 4,
        Hero = 1 << 5,
        Monster = 1 << 6,
        ReservedDestination = 1 << 7,
    }
}
