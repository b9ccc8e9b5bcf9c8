/*
 * Checks a serialized attribute condition against the card user's attributes. For targets it still
 * tests the card user, never the target, and passes no battle manager because the check does not
 * read it.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class CompareAttributes : BaseCondition, IUserCondition, ITargetCondition
    {
        [SerializeField] private GameplayAttributes.SerializedCondition condition;
        
        public bool IsFullfillForCardUser(ICharacter cardUser, Battle.BattleManagerBase battleManager)
        {
            return condition.IsTrue(cardUser.AttributesComponent);
        }

        public bool IsFullfillForTarget(CardTarget.CardTargetContext targetContext, Target target)
        {
            return IsFullfillForCardUser(targetContext.CardUser, null);
        }
    }
}
