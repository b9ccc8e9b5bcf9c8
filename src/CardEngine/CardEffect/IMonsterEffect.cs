namespace CardEngine.CardEffect
{
    // Marks the card effects that a monster card may hold.
    public interface IMonsterEffect
    {
    }
}
