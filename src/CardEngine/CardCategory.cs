/*
 * The categories that a card can be sorted into.
 */
namespace CardEngine
{
    public enum CardCategory
    {
        Auto,
        HeroCard,
        CommandCard,
        MantraCard
    }
}
