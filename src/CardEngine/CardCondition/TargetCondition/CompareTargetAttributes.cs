/*
 * Accepts a target only when it is a character whose attributes satisfy the serialized condition.
 * A null target or a target without a character fails before the condition is evaluated.
 */
using UnityEngine;

namespace CardEngine.CardCondition.TargetCondition
{
    [System.Serializable]
    public class CompareTargetAttributes : BaseCondition, ITargetCondition
    {
        [SerializeField]
        private GameplayAttributes.SerializedCondition condition;
        public bool IsFullfillForTarget(CardEngine.CardTarget.CardTargetContext targetContext, Target target)
        {
            return target != null && target.character != null && condition.IsTrue(target.character.AttributesComponent);
        }
    }
}
