/*
 * Bit flags of the ground a spawn can use; Land | Water is 3.
 */
using System;

namespace EVROLIN.WorldMap
{
    [Flags]
    public enum SpawnGround
    {
        Land = 1 << 0,
        Water = 1 << 1,
    }
}
