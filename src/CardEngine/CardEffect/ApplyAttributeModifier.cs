/*
 * Applies a configured attribute modifier either to the card user or to every living attribute
 * holder inside the effect range around each target. It also fills the preview description with
 * the value it applied. OnApplyEffectImmediate picks one of three branches: the card user, the
 * targets, or, when neither applies, a preview-only evaluation. Range cells are handed to the
 * preview so the affected area can be shown.
 */
using System;
using System.Collections.Generic;
using ExpressionEngine;
using GameplayAttributes;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.UI;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ApplyAttributeModifier : CardEffectBase, IMonsterEffect, IActiveDiscardEffect
    {
        /// <summary>
        /// Key of the smart-string argument that receives the evaluated modifier value, or a
        /// "min-max" range when the values differ.
        /// </summary>
        [SerializeField]
        protected string descriptionToken = "modifierValue";
        /// <summary>
        /// When true and a card user exists, the modifier goes to the user instead of the targets.
        /// </summary>
        [SerializeField]
        protected bool applyToCardUser = false;
        [SerializeField]
        private SerializedModifierWithExpression<CardTargetExpressionContext> modifier = new SerializedModifierWithExpression<CardTargetExpressionContext>();
        [SerializeField]
        private EffectRange range;

        public override bool SupportPreview => true;

        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            effectContext.DebugContext?.AmendLastEffectBeginMessage(modifier.Modifier.attribute.name);
            // Tag passed with each added modifier to identify the source card; null when no card
            // descriptor is set.
            var debugSource = effectContext.CardDescriptor ? effectContext.CardDescriptor.name + " CardDescriptor" : null;

            range.PrepareSmartStringArgs(effectContext, previewContext);

            // The card-user branch takes precedence: targets are ignored whenever applyToCardUser
            // is set and a user exists.
            if (applyToCardUser && effectContext.CardUser != null)
            {
                var evaluatedModifier = this.modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, new Target(effectContext.CardUser)));
                effectContext.CardUser.AttributesComponent.AddModifier(evaluatedModifier, debugSource: debugSource);

                previewContext?.SetSmartStringArg(descriptionToken, evaluatedModifier.GetGenericValue());
            }
            else if (effectContext.HasTargets())
            {
                var minValue = GenericValue.invalid;
                var maxValue = GenericValue.invalid;

                foreach (var target in effectContext.targets.targets)
                {
                    List<NavigationNode> effectedCells = new List<NavigationNode>();
                    range.ComputeEffectRange(effectContext, target, effectedCells);
                    foreach (var cell in effectedCells)
                    {
                        // Only anchors whose life attribute is above zero receive the modifier, so
                        // dead units in range are skipped.
                        foreach (var attributeComponent in cell.FindAnchorsWithComponent<IAttributesComponent>(a => a.GetCurrentValue(GlobalSettings.GameplayAttributes.life) > 0))
                        {
                            // Evaluated again for each anchor, but always with the outer target as
                            // context, not the anchor being modified.
                            var evaluatedModifier = this.modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, target));

                            // minValue and maxValue are not reset per target, so they span every
                            // anchor of every target handled so far.
                            if (previewContext != null && previewContext.PrepareSmartStringArgs)
                            {
                                var gv = evaluatedModifier.GetGenericValue();
                                if (!maxValue.IsValid() || gv.CompareTo(maxValue) > 0)
                                {
                                    maxValue = gv;
                                }
                                if (!minValue.IsValid() || gv.CompareTo(minValue) < 0)
                                {
                                    minValue = gv;
                                }
                            }

                            attributeComponent.AddModifier(evaluatedModifier, debugSource: debugSource);
                        }
                    }
                    previewContext?.AddRangePreview(effectedCells);

                    // Written after each target, so the last write covers all targets; e.g.
                    // anchors evaluating to 2, 5 and 3 give "2-5", while anchors that all give 3
                    // produce 3.
                    if (previewContext != null && previewContext.PrepareSmartStringArgs)
                    {
                        if (minValue.CompareTo(maxValue) == 0)
                        {
                            previewContext.SetSmartStringArg(descriptionToken, minValue);
                        }
                        else
                        {
                            previewContext.SetSmartStringArg(descriptionToken, string.Format("{0}-{1}", minValue, maxValue));
                        }
                    }
                }
            }
            else if (previewContext != null && previewContext.PrepareSmartStringArgs)
            {
                // With no user and no targets, the modifier is evaluated against Target.nullTarget
                // only to show a value. If the expression reads a black-board value that was never
                // stored, the exception is swallowed and no argument is set.
                try
                {
                    previewContext.SetSmartStringArg(descriptionToken, modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, Target.nullTarget)).GetGenericValue());
                }
                catch (CardEffectContext.BlackBoardValueNotFoundException)
                {

                }
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            modifier.CollectHelpData(helpDatas);
        }
    }
}
