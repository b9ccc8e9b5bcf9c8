/*
 * Damage kinds as combinable flags; for example, Fire | IgnoreArmor = 4 + 64 = 68.
 */
using System;

namespace EVROLIN
{
    [Flags]
    public enum DamageType
    {
        None = 0,
        Weapon = 1 << 0,
        Magic = 1 << 1,
        Fire = 1 << 2,
        Electric = 1 << 3,
        Push = 1 << 4,
        Bleeding = 1 << 5,
        IgnoreArmor = 1 << 6,
    }
}
