/*
 * Accepts a target when the card user's life component lists that target among its last attackers.
 * Attackers are compared through OriginalCharacter, and a card user without a BaseLifeComponent
 * fails.
 */
using UnityEngine;

namespace CardEngine.CardCondition.TargetCondition
{
    [System.Serializable]
    public class HasBeenAttackedByTarget : BaseCondition, ITargetCondition
    {
        public bool IsFullfillForTarget(CardEngine.CardTarget.CardTargetContext targetContext, Target target)
        {
            return target != null && target.character != null && targetContext.CardUser.TryGetComponent(out EVROLIN.BaseLifeComponent baseLifeComponent) && baseLifeComponent.LastAttackers.Exists((damageDealer) => damageDealer.OriginalCharacter == target.character.OriginalCharacter);
        }
    }
}
