/*
 * The piles a card can be moved to; Invalid means no pile.
 */
namespace CardEngine
{
    public enum CardDestination
    {
        Invalid,
        Deck,
        Hand,
        Discard
    }
}
