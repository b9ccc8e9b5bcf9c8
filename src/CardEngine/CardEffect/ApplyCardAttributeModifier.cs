/*
 * Adds an evaluated attribute modifier to card instances: to the card running the effect when no
 * selector is set, otherwise to every card the selector picks. The modifier is evaluated once,
 * with the card user as target, and the same result goes to each selected card. Previews are not
 * supported; the description text is filled separately through OnPrepareSmartString.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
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
    public class ApplyCardAttributeModifier : CardEffectBase, IActiveDiscardEffect
    {
        /// <summary>
        /// When false, the selector's filter rejects the card instance that owns this effect.
        /// </summary>
        [SerializeField]
        private bool canSelectSelf = true;
        [SerializeField]
        protected string descriptionToken = "modifierValue";
        [SerializeField]
        private SerializedModifierWithExpression<CardTargetExpressionContext> modifier = new SerializedModifierWithExpression<CardTargetExpressionContext>();
        /// <summary>
        /// Stored by reference so any CardsSelector subclass can be assigned; null means the effect
        /// targets its own card.
        /// </summary>
        [SerializeReference]
        private CardsSelectors.CardsSelector cardSelector;

        /// <summary>
        /// Lists every type deriving from CardsSelector.
        /// </summary>
        private IEnumerable<Type> GetCardsSelectorClasses()
        {
            return Class.GetDerivedClass<CardsSelectors.CardsSelector>();
        }

        public override bool SupportPreview => false;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Nothing happens when the context is immediate; the modifier is only applied on the
            // asynchronous, non-immediate path.
            if (!effectContext.immediate)
            {
                effectContext.DebugContext?.AmendLastEffectBeginMessage(modifier.Modifier.attribute.name);
                var debugSource = effectContext.CardDescriptor ? effectContext.CardDescriptor.name + " CardDescriptor" : null;

                var evaluatedModifier = this.modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, new Target(effectContext.CardUser)));
                if (cardSelector == null)
                {
                    effectContext.DebugContext?.LogMessage($"Applying {evaluatedModifier} to {effectContext.CardInstance.AttributesComponent}");
                    effectContext.CardInstance.AttributesComponent.AddModifier(evaluatedModifier, debugSource: debugSource);
                }
                else
                {
                    var selectedCards = new List<CardInstance>();
                    // Awaits the selection, which fills selectedCards; the cancellation token is
                    // passed through to the selector.
                    await cardSelector.SelectCards(effectContext, cardInstance => canSelectSelf || cardInstance != effectContext.CardInstance, selectedCards, cancellationToken: cancellationToken);
                    foreach (var selectedCard in selectedCards)
                    {
                        effectContext.DebugContext?.LogMessage($"Applying {evaluatedModifier} to {selectedCard.AttributesComponent}");
                        selectedCard.AttributesComponent.AddModifier(evaluatedModifier, debugSource: debugSource);
                    }
                }
            }
        }

        public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
        {
            try
            {
                // Evaluated against Target.nullTarget because no target is known when building the
                // text. A missing black-board value leaves the argument unset instead of failing.
                previewContext.SetSmartStringArg(descriptionToken, modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, Target.nullTarget)).GetGenericValue());
            }
            catch (CardEffectContext.BlackBoardValueNotFoundException)
            {

            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            modifier.CollectHelpData(helpDatas);
        }
    }
}
