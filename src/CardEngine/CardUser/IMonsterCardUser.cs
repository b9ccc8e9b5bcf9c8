namespace CardEngine.CardUser
{
    // Marks the card users that monster cards may use.
    public interface IMonsterCardUser
    {
    }
}
