/*
 * The kinds of discard a card can undergo, plus being played.
 */
namespace CardEngine
{
    public enum DiscardType
    {
        Discard,
        ActiveDiscard,
        PassiveDiscard,
        Played
    }
}
