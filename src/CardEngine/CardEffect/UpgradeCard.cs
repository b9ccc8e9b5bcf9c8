/*
 * Raises the upgrade level of cards by one. The change lasts for a span set by lifeSpanType and
 * lifeSpan, which default to NumberOfBattles with 1. With no selector assigned, only the card
 * being played is upgraded. Otherwise the player selects from cards that are below their maximum
 * upgrade level. The card being played is also excluded unless canUpgradeSelf is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using GameplayAttributes;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class UpgradeCard : CardEffectBase, IActiveDiscardEffect
    {
        [UnityEngine.SerializeReference] CardEngine.CardEffect.CardsSelectors.CardsSelector cardSelector;
        [UnityEngine.SerializeField] bool canUpgradeSelf = true;
        [UnityEngine.SerializeField] LifeSpan lifeSpanType = LifeSpan.NumberOfBattles;
        [UnityEngine.SerializeField] int lifeSpan = 1;

        /// <summary>
        /// Lists every type derived from CardsSelector.
        /// </summary>
        IEnumerable<Type> GetCardsSelectorClasses()
        {
            return Helpers.Class.GetDerivedClass<CardEngine.CardEffect.CardsSelectors.CardsSelector>();
        }
        public override bool SupportPreview => false;
        
        override protected IEnumerator OnApplyEffectCoroutine(CardEffectContext effectContext)
        {
            
            if (cardSelector == null)
            {
                effectContext.CardInstance.UpgradeCard(1, lifeSpanType, lifeSpan);
            }
            else
            {
                List<CardInstance> selectedCards = new List<CardInstance>();
                // Each candidate must pass both tests: the self rule and the maximum-level check.
                yield return cardSelector.SelectCards(effectContext,
                    cardInstance => (canUpgradeSelf || cardInstance != effectContext.CardInstance)
                        && !cardInstance.HasReachMaxUpgradeLevel(), selectedCards).ToCoroutine();
                
                foreach (var card in selectedCards)
                {
                    // Every selected card gets the same one-level upgrade with the same life span.
                    card.UpgradeCard(1, lifeSpanType, lifeSpan);
                }
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext,
            bool effectApplied)
        {
            cardSelector?.PrepareSmartStringArgs(context, previewContext);
        }
    }
}
