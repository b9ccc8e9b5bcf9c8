/*
 * Creates new battle cards and places them in a destination such as the hand. The card can be a
 * fixed descriptor, the card being played, or a random pick from a loot table. The random pick can
 * be filtered by rarity and by whether the heroes carry a matching weapon. The number of cards
 * comes from a fixed count, an expression, or one card per hero. In the per-hero modes, each card
 * is locked to its hero as a mandatory user. GenerateSingleCard builds each card in turn. It picks
 * the owning deck and the descriptor, adds the card, applies the optional flags, user and target
 * restrictions and upgrade level, and then adds any attribute modifiers.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using EVROLIN.GameUI;
using UnityEngine.Localization;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN;

namespace CardEngine.CardEffect
{
    [Serializable]    
    public class GenerateCard : CardEffectBase, IActiveDiscardEffect
    {
        /// <summary>
        /// The source of the descriptor. The loot-table modes pick at random for each card.
        /// </summary>
        enum CardToGenerate
        {
            SpecificCard,
            Self,
            FromLootTable,
            FromLootTableWithRarityFilter
        }

        /// <summary>
        /// FixNumber uses numberOfCopies and Expression uses numberOfCopiesExpression. The per-hero
        /// modes ignore both.
        /// </summary>
        enum QuantityType
        {
            FixNumber,
            OnePerHeroes,
            OnePerOtherHeroes,
            Expression
        }

        /// <summary>
        /// Controls the weapon check applied to loot-table picks. A candidate without a weapon
        /// filter always passes.
        /// </summary>
        enum WeaponFilterUsage
        {
            NoFilter,
            CardUserFilter,
            AnyHeroFilter
        }
        
        [UnityEngine.SerializeField] CardToGenerate cardToGenerate;
        /// <summary>
        /// Only read when cardToGenerate is Self. In that case the new card is copied from the
        /// playing card's instance rather than its descriptor.
        /// </summary>
        [UnityEngine.SerializeField] bool copyAttributes;
        [UnityEngine.SerializeField] CardDescriptor card;
        [UnityEngine.SerializeField] DeckDescriptor lootTable;
        [UnityEngine.SerializeField] WeaponFilterUsage weaponFilterUsage;
        [UnityEngine.SerializeField] CardRarity rarityFilter;
        [UnityEngine.SerializeField] bool showcaseGeneratedCard = true;
        [UnityEngine.SerializeField] int numberOfCopies = 1;
        [UnityEngine.SerializeField] IntExpression<CardEffectExpressionContext> numberOfCopiesExpression = new IntExpression<CardEffectExpressionContext>(1);
        [UnityEngine.SerializeField] CardDestination destination = CardDestination.Hand;
        /// <summary>
        /// When false, every new card gets a default DeckID. When true, the card goes into the deck
        /// of the playing card (Self) or of the user's hero.
        /// </summary>
        [UnityEngine.SerializeField] bool addToCardUserDeck = true;
        /// <summary>
        /// Evaluated once for each generated card. Only a result above zero upgrades the card, and
        /// that upgrade is permanent.
        /// </summary>
        [UnityEngine.SerializeField] IntExpression<CardEffectExpressionContext> upgradeLevelExpression = new IntExpression<CardEffectExpressionContext>(0);
        [UnityEngine.SerializeField] private string cardNameToken = "cardName";
        [UnityEngine.SerializeField] QuantityType quantityType;
        [UnityEngine.SerializeField] private string numberOfCopiesToken = "numberOfCopies";
        [UnityEngine.SerializeField] List<GameplayAttributes.SerializedModifierWithExpression<CardEffectExpressionContext>> cardModifiers;
        [UnityEngine.SerializeField] private bool addExhaust = false;
        [UnityEngine.SerializeField] private bool addEphemeral = false;
        [UnityEngine.SerializeField] private bool addCardTargetsAsMandatoryTargets = false;
        [UnityEngine.SerializeField] private bool addCardUserToMandatoryUsers = false;
        [UnityEngine.SerializeField] private bool addCardUserToForbiddenUsers = false;

        /// <summary>
        /// True for both loot-table modes.
        /// </summary>
        bool IsUsingLootTable() => cardToGenerate == CardToGenerate.FromLootTable ||
                                   cardToGenerate == CardToGenerate.FromLootTableWithRarityFilter;

        public override bool SupportPreview => true;

        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            // Because of the Unity object truth test, nothing is generated when there is no cards
            // manager.
            if (effectContext.CardsManager)
            {
                if (quantityType == QuantityType.FixNumber || quantityType == QuantityType.Expression)
                {
                    var count = numberOfCopies;
                    if (quantityType == QuantityType.Expression)
                    {
                        // The expression is evaluated once, and then that many cards are made. A
                        // result of zero or less makes none.
                        count = numberOfCopiesExpression.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
                    }
                    for (int i = 0; i < count; i++)
                    {
                        GenerateSingleCard(effectContext, previewContext);
                    }
                }
                else if(quantityType == QuantityType.OnePerHeroes || quantityType == QuantityType.OnePerOtherHeroes)
                {
                    foreach (var hero in effectContext.BattleManager.BattleHeroes)
                    {
                        // OnePerOtherHeroes skips the card user. For example, with heroes A, B and
                        // C and B playing the card, it makes two cards, one required for A and one
                        // required for C.
                        if (quantityType == QuantityType.OnePerHeroes || hero != effectContext.CardUser)
                        {
                            GenerateSingleCard(effectContext, previewContext, hero);    
                        }
                    }
                }
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            if (addExhaust && GlobalSettings.HelpSettings.exhaust != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.exhaust);
            }
            if (addEphemeral && GlobalSettings.HelpSettings.ephemeral != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.ephemeral);
            }
        }

        /// <summary>
        /// Sets the card name only for the Self and SpecificCard modes, because loot-table picks
        /// are unknown until the effect runs.
        /// </summary>
        public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
        {
            if (cardToGenerate == CardToGenerate.Self)
            {
                previewContext.SetSmartStringArg(cardNameToken, effectContext.CardDescriptor.CardName);
            }
            else if (cardToGenerate == CardToGenerate.SpecificCard)
            {
                previewContext.SetSmartStringArg(cardNameToken, card.CardName);
            }

            switch (quantityType)
            {
                case QuantityType.OnePerHeroes:
                    if (effectContext.BattleManager != null)
                    {
                        previewContext.SetSmartStringArg(numberOfCopiesToken, effectContext.BattleManager.BattleHeroesCount);
                    }
                    break;
                case QuantityType.OnePerOtherHeroes:
                    if (effectContext.BattleManager != null)
                    {
                        // This matches the skip of the card user in OnApplyEffectImmediate: 3
                        // heroes in battle show 2.
                        previewContext.SetSmartStringArg(numberOfCopiesToken, effectContext.BattleManager.BattleHeroesCount - 1);
                    }
                    break;
                case QuantityType.FixNumber:
                    previewContext.SetSmartStringArg(numberOfCopiesToken, numberOfCopies);
                    break;
                case QuantityType.Expression:
                    // This uses the same expression as OnApplyEffectImmediate, so the text shows
                    // the count that would be generated in the current context.
                    var count = numberOfCopiesExpression.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() =>
                        new CardEffectExpressionContext(effectContext)));
                    previewContext.SetSmartStringArg(numberOfCopiesToken, count);
                    break;
            }
        }
        
        /// <summary>
        /// mandatoryUser is set only by the per-hero modes. Here it adds that hero as a required
        /// user of the new card.
        /// </summary>
        private void GenerateSingleCard(CardEffectContext effectContext, PreviewContext previewContext, ICharacter mandatoryUser = null)
        {
            DeckID deckID;
            if (!addToCardUserDeck)
            {
                deckID = new DeckID();
            }
            else if (cardToGenerate == CardToGenerate.Self)
            {
                deckID = effectContext.CardInstance.DeckId;
            }
            else
            {
                // Uses the deck of the hero behind the card user. Without a Hero, the card gets a
                // default DeckID, and the warning is logged only outside preview.
                if (addToCardUserDeck 
                    && effectContext.CardUser != null 
                    && effectContext.CardUser.OriginalCharacter is Hero hero)
                {
                    deckID = hero.DeckID;
                }
                else
                {
                    deckID = new DeckID();
                    if (previewContext == null)
                    {
                        UnityEngine.Debug.LogWarning("[" + effectContext.CardDescriptor.name + "]" + "You are generating a card without a deckID, this need to be think through");    
                    }
                }
            }

            CardDescriptor card;
            if (cardToGenerate == CardToGenerate.Self)
            {
                card = effectContext.CardInstance.CardDescriptor;
            }
            else if (cardToGenerate == CardToGenerate.SpecificCard)
            {
                card = this.card;
            }
            else
            {
                // The lambda parameter is each candidate descriptor, and only candidates for which
                // it returns true can be picked.
                card = lootTable.GetRandomCard(card =>
                {
                    if (cardToGenerate == CardToGenerate.FromLootTableWithRarityFilter)
                    {
                        if (card.Rarity != rarityFilter)
                        {
                            return false;
                        }
                    }

                    if (weaponFilterUsage == WeaponFilterUsage.CardUserFilter)
                    {
                        // The candidate's own card user supplies the weapon filter. None means the
                        // candidate passes regardless of weapons.
                        HeroWeapon.CategoryFlags filter = card.CardUser?.GetWeaponFilter() ?? HeroWeapon.CategoryFlags.None;
                        if (filter != HeroWeapon.CategoryFlags.None && !effectContext.CardUser.HasAnyWeaponOf(filter))
                        {
                            return false;
                        }
                    }
                    else if (weaponFilterUsage == WeaponFilterUsage.AnyHeroFilter)
                    {
                        // Passes when at least one hero in battle has a weapon in the filter, so a
                        // candidate locked to a weapon that no hero carries is never picked.
                        HeroWeapon.CategoryFlags filter = card.CardUser?.GetWeaponFilter() ?? HeroWeapon.CategoryFlags.None;
                        if (filter != HeroWeapon.CategoryFlags.None)
                        {
                            bool valid = false;
                            foreach (var hero in effectContext.BattleManager.BattleHeroes)
                            {
                                if (hero.HasAnyWeaponOf(filter))
                                {
                                    valid = true;
                                    break;
                                }
                            }

                            if (!valid)
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                });
            }



            CardInstance newCard;
            // The attribute copy needs an instance, so it only applies in Self mode. Every other
            // case builds from the descriptor chosen above.
            if (cardToGenerate == CardToGenerate.Self && copyAttributes)
            {
                newCard = effectContext.CardsManager.AddCardCopy(deckID, effectContext.CardInstance, destination, CardInstanceType.BattleCard, true,
                    showcaseGeneratedCard, showcaseGeneratedCard);
            }
            else
            {
                newCard = effectContext.CardsManager.AddCard(deckID, card, destination, CardInstanceType.BattleCard, true,
                    showcaseGeneratedCard, showcaseGeneratedCard);
            }

            if (addExhaust == true)
            {
                newCard.SetExhaust(true);
            }

            if (addEphemeral)
            {
                newCard.SetEphemeral(true);
            }
            
            if (addCardUserToForbiddenUsers)
            {
                newCard.AddForbiddenUser(effectContext.CardUser);
            }
            
            if (addCardUserToMandatoryUsers)
            {
                newCard.AddMandatoryUser(effectContext.CardUser);
            }

            // In the per-hero modes this adds a second mandatory user when
            // addCardUserToMandatoryUsers is also set.
            if (mandatoryUser != null)
            {
                newCard.AddMandatoryUser(mandatoryUser);
            }

            var upgradeLevel = upgradeLevelExpression.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
            if (upgradeLevel > 0)
            {
                newCard.UpgradeCard(upgradeLevel, GameplayAttributes.LifeSpan.Permanent, 1);
            }

            // Every target in the current context that has a character is added as an allowed
            // target of the new card.
            if (addCardTargetsAsMandatoryTargets && effectContext.targets != null)
            {
                foreach (var target in effectContext.targets.targets)
                {
                    if (target.character != null)
                    {
                        newCard.AddAllowedTarget(target.character);
                    }
                }
            }
            
            // The same source tag is used for every modifier, for example "Strike CardDescriptor",
            // and it is null without a descriptor. Each modifier is evaluated anew for this card.
            var source = effectContext.CardDescriptor != null ? effectContext.CardDescriptor.name + " CardDescriptor" : null;
            foreach (var modifierInfo in cardModifiers)
            {
                var modifier = modifierInfo.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
                newCard.AttributesComponent.AddModifier(modifier, true, source);
            }
        }
    }
}
