/*
 * Kinds of card instance as bit flags, which can be combined.
 */
namespace CardEngine
{
    [System.Flags]
    public enum CardInstanceType
    {
        PermanentCard = 1,
        BattleCard = 2,
        TemporaryCard = 4,
        PreviewCard = 8
    }
}
