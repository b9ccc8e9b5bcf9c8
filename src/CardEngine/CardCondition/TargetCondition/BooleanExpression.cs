/*
 * Filters candidate targets with a boolean expression whose context pairs the targeting context
 * with the one target being tested. The context is created lazily through a factory.
 */
using CardEngine.CardEffect;
using ExpressionEngine;
using UnityEngine;

namespace CardEngine.CardCondition.TargetCondition
{
    [System.Serializable]
    public class BooleanExpression : BaseCondition, ITargetCondition
    {
        [SerializeField]
        private BoolExpression<CardTargetExpressionContext> expression;
        public bool IsFullfillForTarget(CardEngine.CardTarget.CardTargetContext targetContext, Target target)
        {
            return expression.Evaluate(() => new CardTargetExpressionContext(targetContext, target));
        }
    }
}
