namespace CardEngine.CardUser
{
    // Marks the card users that hero cards may use.
    public interface IHeroCardUser
    {
    }
}
