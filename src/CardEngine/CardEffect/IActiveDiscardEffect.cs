namespace CardEngine.CardEffect
{
    // Marks the card effects that an active discard may hold.
    public interface IActiveDiscardEffect
    {
    }
}
