using System;

namespace EVROLIN.Progression
{
    /// <summary>How far into the island a place is (by its sector's distance from the shore), and the tier of a weapon.</summary>
    public enum ProgressionTier
    {
        None,
        Tier1,
        Tier2,
        Tier3,
    }

    /// <summary>The tiers where a landmark may be placed: bit (1 &lt;&lt; tier).</summary>
    [Flags]
    public enum ProgressionTierRestriction
    {
        None = 0,
        /// <summary>
        /// The bit is shifted by the tier's value: Tier1 is 2, Tier2 is 4, Tier3 is 8, and All is
        /// 14. Bit 0 stays unused because ProgressionTier.None is 0.
        /// </summary>
        Tier1 = 1 << ProgressionTier.Tier1,
        Tier2 = 1 << ProgressionTier.Tier2,
        Tier3 = 1 << ProgressionTier.Tier3,
        All = Tier1 | Tier2 | Tier3,
    }
}
