/*
 * The rarity tiers that a card can have.
 */
namespace CardEngine
{
    public enum CardRarity
    {
        Common,
        Rare,
        Legendary
    }
}
