/*
 * Heals living characters found in an effect range, centred either on the card user or on each
 * target. The heal amount is evaluated once per application and shared by all targets. For each
 * target, ApplyHeal asks EffectRange for its cells and heals, raises the base value of, or fully
 * restores every non-dead BaseLifeComponent anchored there. Healing runs the same way whether or
 * not a preview context is passed. The preview context only receives the green amount token, the
 * range's own description args and the range cells.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class Heal : CardEffectBase, IMonsterEffect
    {
        [SerializeField]
        private IntExpression<CardEffectExpressionContext>     healAmountExpression = new();

        /// <summary>
        /// Checked first in ApplyHeal. If both this and restoreFullLife are set, the amount is
        /// never evaluated, so AddToBaseValue receives 0.
        /// </summary>
        [SerializeField]
        private bool addToBaseValue;
        [SerializeField]
        private bool restoreFullLife;
        /// <summary>
        /// Centres the range on the card user instead of the targets. If there is no card user, it
        /// falls back to the targets.
        /// </summary>
        [SerializeField]
        private bool applyToCardUser;
        [SerializeField]
        private string descriptionToken = "heal";
        [SerializeField]
        private EffectRange effectRange;
        
        public override bool SupportPreview => true;

        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            int healValue = 0;
            // A full restore skips evaluating the expression, so the description token is left
            // unset.
            if (!restoreFullLife)
            {
                healValue = healAmountExpression.Evaluate(() => new CardEffectExpressionContext(effectContext));
                previewContext?.SetSmartStringArg(descriptionToken, $"<color=green>{healValue}</color>");
            }

            effectRange.PrepareSmartStringArgs(effectContext, previewContext);

            if (applyToCardUser && effectContext.CardUser != null)
            {
                ApplyHeal(effectContext, previewContext, new Target(effectContext.CardUser), healValue);
            }
            else if (effectContext.targets != null)
            {
                foreach (Target target in effectContext.targets.targets)
                {
                    ApplyHeal(effectContext, previewContext, target, healValue);
                }
            }
        }

        private void ApplyHeal(CardEffectContext effectContext, PreviewContext previewContext, Target target, int heal)
        {
            // The pooled list is returned at the end of each ApplyHeal call, so a fresh range is
            // computed for every target.
            using var _ = ListPool<NavigationNode>.Get(out var effectRangeCells);
            effectRangeCells.Clear();
            effectRange.ComputeEffectRange(effectContext, target, effectRangeCells);
            
            foreach (NavigationNode rangeCell in effectRangeCells)
            {
                // Dead components are filtered out. A living unit inside the ranges of two targets
                // is processed twice, because each target computes and walks its own range.
                foreach (BaseLifeComponent lifeComponent in rangeCell.FindAnchorsWithComponent<BaseLifeComponent>(lifeComponent => !lifeComponent.IsDead()))
                {
                    if (addToBaseValue)
                    {
                        lifeComponent.AddToBaseValue(heal);
                    }
                    else if (restoreFullLife)
                    {
                        lifeComponent.RestoreFullLife();
                    }
                    else
                    {
                        lifeComponent.Heal(heal);
                    }
                }
            }

            if (previewContext == null) return;
            previewContext.AddRangePreview(effectRangeCells);
        }
    }

}
