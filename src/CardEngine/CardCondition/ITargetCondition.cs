/*
 * A test that a single target meets, given the card's targeting context.
 */
namespace CardEngine.CardCondition
{
    public interface ITargetCondition
    {
        bool IsFullfillForTarget(CardTarget.CardTargetContext targetContext, Target target);
    }
}
