/*
 * Shared base for the real and preview battle managers: subclasses supply the heroes, monsters,
 * cards, attributes and grid, and this class broadcasts a trigger to all of them.
 * ApplyTriggeredEffects guards against runaway chains with a depth counter, turns a move trigger
 * into one pass per path node, and hands each pass to DoApplyTriggeredEffects. That method visits
 * the cards in hand, then the dying character, then living heroes, then living monsters. Each
 * collection is copied before its loop so that effects which change it don't break the
 * enumeration.
 */
using System;
using System.Collections.Generic;
using CardEngine;
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Battle
{
    public abstract class BattleManagerBase : MonoBehaviour
    {
        /// <summary>
        /// Number of ApplyTriggeredEffects calls on this manager that have started and not yet
        /// finished. Effects can raise further triggers while they are awaited, so this grows with
        /// nesting depth.
        /// </summary>
        private int activeTriggeredEffectsCount;

        /// <summary>
        /// Cap on activeTriggeredEffectsCount. With 100 calls in flight, the 101st logs an error
        /// and returns without applying anything, which stops effects that keep triggering each
        /// other.
        /// </summary>
        private const int maxTriggeredEffectsDepth = 100;

        public abstract void AddMovementPoints(int amount);

        public abstract void RequestEndHeroesTurn();
        
        public abstract int BattleHeroesCount { get; }

        public abstract IEnumerable<ICharacter> BattleHeroes { get; }

        public abstract IEnumerable<ICharacter> BattleMonsters { get; }

        public abstract IAttributesComponent AttributesComponent { get; }

        public abstract Sector BattleSector { get; }

        public abstract CardsManagerBase CardsManagerBase { get; }

        public abstract IEnumerable<ICharacter> BattleCharacters { get; }

        public abstract NavigationGridComponentBase NavigationGridComponent { get; }
        
        public int ActiveTriggeredEffectsCount => activeTriggeredEffectsCount;

        public abstract bool IsInPhase(TurnPhase turnPhase);

        public async UniTask ApplyTriggeredEffects(CardEffectTriggerBase triggerData, CardEffectContext effectContext,
            PreviewContext previewContext = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Tags the trigger with the card that caused it, then forwards the context's immediate
            // and battlePlanEvaluation flags to the main overload.
            triggerData.Source = effectContext.CardDescriptor;

            await ApplyTriggeredEffects(triggerData, effectContext.immediate, effectContext.battlePlanEvaluation,
                previewContext, cancellationToken);
        }

        public async UniTask ApplyTriggeredEffects(CardEffectTriggerBase triggerData, bool immediate = false,
            bool battlePlanEvaluation = false, PreviewContext previewContext = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (activeTriggeredEffectsCount >= maxTriggeredEffectsDepth)
            {
                var sourceName = triggerData.Source != null ? triggerData.Source.name : "unknown source";
                Debug.LogError($"Maximum triggered effects depth ({maxTriggeredEffectsDepth}) reached while processing {triggerData.GetType().Name} (source={sourceName}, immediate={immediate}, battlePlanEvaluation={battlePlanEvaluation}).");
                return;
            }

            // Incremented before any await and decremented in finally, so the count drops back
            // even if an effect throws or the token is cancelled.
            activeTriggeredEffectsCount++;
            try
            {
                // Si es un movimiento, aplicamos los triggers en cada nodo para que se puedan producir reacciones intermedias.
                if (triggerData is OnMonsterMove moveData)
                {
                    // The counter rises once for the whole move, not once per node. Example: a
                    // three-node path runs three full broadcasts, with CurrentNode set to the
                    // first, second and third node in turn.
                    foreach (NavigationNode node in moveData.Path)
                    {
                        moveData.CurrentNode = node;
                        await DoApplyTriggeredEffects(triggerData, immediate, battlePlanEvaluation, cancellationToken, previewContext);
                    }
                }
                else
                {
                    await DoApplyTriggeredEffects(triggerData, immediate, battlePlanEvaluation, cancellationToken, previewContext);
                }
            }
            finally
            {
                activeTriggeredEffectsCount--;
            }
        }

        private async UniTask DoApplyTriggeredEffects(CardEffectTriggerBase triggerData, bool immediate,
            bool battlePlanEvaluation, System.Threading.CancellationToken cancellationToken = default,
            PreviewContext previewContext = null)
        {
            // Snapshot: some triggers (e.g. OnMonsterSummoned) can end up disabling cards,
            // which mutates the hand collection and would otherwise throw.
            List<CardInstance> cardSnapshot = new List<CardInstance>(CardsManagerBase.EnumerateCardInHands());
            foreach (CardInstance cardInstance in cardSnapshot)
            {
                // Some triggers may disable cards during this iteration (e.g. OnMonsterSummoned -> DisableCardEffect),
                // so avoid evaluating triggers for cards that are no longer in hand.
                if (!CardsManagerBase.IsCardInHand(cardInstance))
                {
                    continue;
                }
                // Each card's effects finish before the next card starts, so cards react in hand
                // order.
                await cardInstance.ApplyTriggeredEffects(triggerData, this, immediate, battlePlanEvaluation, cancellationToken, previewContext);
            }

            // The dying character gets its own call here, because the hero and monster loops below
            // skip dead characters.
            if (triggerData is OnCharacterDie characterDieEvent)
            {
                await characterDieEvent.Character.ApplyTriggeredEffects(triggerData, this, immediate,
                    battlePlanEvaluation, cancellationToken, previewContext);
            }
            
            // Snapshot: triggers may add/remove characters (summons/deaths/etc),
            // which mutates the underlying battle characters collection.
            List<ICharacter> heroesSnapshot = new List<ICharacter>(BattleHeroes);
            foreach (ICharacter battleHero in heroesSnapshot)
            {
                // The death check runs when each hero is reached, so a hero killed by an earlier
                // effect in this same pass is skipped.
                if (!battleHero.LifeComponent.IsDead())
                {
                    await battleHero.ApplyTriggeredEffects(triggerData, this, immediate, battlePlanEvaluation, cancellationToken, previewContext);
                }
            }
            
            // Snapshot: same reasoning as above.
            List<ICharacter> monstersSnapshot = new List<ICharacter>(BattleMonsters);
            foreach (var battleMonster in monstersSnapshot)
            {
                if (!battleMonster.LifeComponent.IsDead())
                {
                    await battleMonster.ApplyTriggeredEffects(triggerData, this, immediate, battlePlanEvaluation, cancellationToken, previewContext);
                }
            }
        }
    }
}
