/*
 * Decides whether a card effect may run by evaluating a boolean expression configured in the
 * inspector. The expression context is built from the effect context only when the expression asks
 * for it.
 */
using CardEngine.CardEffect;
using ExpressionEngine;
using UnityEngine;

namespace CardEngine.CardCondition.EffectCondition
{
    [System.Serializable]
    public class BooleanExpression : BaseCondition, IEffectCondition
    {
        [SerializeField]
        private BoolExpression<CardEffectExpressionContext> expression;
        public bool IsFullfill(CardEngine.CardEffect.CardEffectContext effectContext)
        {
            // A factory lambda is passed instead of a ready context, so the
            // CardEffectExpressionContext is allocated only if the expression needs one.
            return expression.Evaluate(() => new CardEffectExpressionContext(effectContext));
        }
    }
}
