/*
 * Bit flags of the distance bands a spawn can use; all three together are 7.
 */
using System;

namespace EVROLIN.WorldMap
{
    [Flags]
    public enum SpawnRange
    {
        Close = 1 << 0,
        Medium = 1 << 1,
        Far = 1 << 2,
    }
}
