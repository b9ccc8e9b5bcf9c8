/*
 * Accepts a target only when it is a Hero carrying any weapon that matches the targeting context's
 * weapon filter. Every other kind of character fails.
 */
namespace CardEngine.CardCondition.TargetCondition
{
    [System.Serializable]
    public class TargetMatchCardWeaponFilter : BaseCondition, ITargetCondition
    {
        public bool IsFullfillForTarget(CardEngine.CardTarget.CardTargetContext targetContext, Target target)
        {
            if (target != null && target.character != null)
            {
                if (target.character is Hero hero)
                {
                    return hero.HasAnyWeaponOf(targetContext.WeaponFilter);
                }
            }
            return false;
        }
    }
}
