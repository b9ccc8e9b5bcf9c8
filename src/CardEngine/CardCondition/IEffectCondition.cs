/*
 * A test of whether a card effect may apply in its context.
 */
namespace CardEngine.CardCondition
{
    public interface IEffectCondition
    {
        bool IsFullfill(CardEffect.CardEffectContext effectContext);
    }
}
