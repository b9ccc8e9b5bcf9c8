/*
 * Runs a nested list of card effects once for each target found inside an area around the card's
 * source targets. The source is the card user when applyToSelf is set, and otherwise the card's
 * selected targets. OnApplyEffect asks the EffectRange for navigation cells around each source
 * target and turns those cells into targets through ComputeEffectRange. It then hands each target,
 * in its own single-target context, to ApplyAreaEffects, running the targets one after another or
 * all at once and polling until they are done. IsAttackEffect, CollectWeaponsUsed,
 * OnCollectHelpData and OnPrepareSmartString forward to the nested effects.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    /// <summary>
    /// Apply a list of card effect to every character within the target area of a card
    /// </summary>
    [Serializable]
    public class EffectArea : CardEffectBase, IMonsterEffect
    {
        /// <summary>
        /// With CharacterFilter.None the cells in range become the targets; any other value keeps
        /// only living characters on those cells that match it.
        /// </summary>
        [SerializeField]
        private CharacterFilter characterFilter = CharacterFilter.All;

        /// <summary>
        /// When true, the card user replaces the card's selected targets as the single centre of
        /// the area.
        /// </summary>
        [SerializeField]
        private bool applyToSelf;

        [SerializeReference]
        private List<CardEffectBase> areaEffects = new();

        /// <summary>
        /// Honoured only when the context is not immediate; otherwise targets are handled
        /// sequentially.
        /// </summary>
        [SerializeField]
        private bool parallelizedEffect;

        [SerializeField]
        private EffectRange effectRange;

        public static IEnumerable<Type> GetCardEffectClasses() => Helpers.Class.GetDerivedClass<CardEffectBase>();

        public override bool SupportPreview => true;

        public override bool IsAttackEffect()
        {
            // True as soon as one nested effect is an attack; an empty list gives false.
            foreach (CardEffectBase cardEffect in this.areaEffects)
            {
                if (cardEffect.IsAttackEffect())
                {
                    return true;
                }
            }
            return false;
        }

        public override void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons,
            CardEffectContext effectContext)
        {
            base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            foreach (CardEffectBase cardEffect in this.areaEffects)
            {
                cardEffect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (CardEffectBase cardEffect in this.areaEffects)
            {
                cardEffect.CollectHelpData(helpDatas);
            }
        }

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext,
            System.Threading.CancellationToken cancellationToken)
        {
            // Runs before the range is computed, on the original context rather than on a
            // per-target clone.
            effectRange.PrepareSmartStringArgs(effectContext, previewContext);
            
            using (ListPool<Target>.Get(out List<Target> targetsInRange))
            {
                this.ComputeEffectRange(targetsInRange, effectContext);

                // Parallel branch: every target's effect chain is started without being awaited,
                // so all chains advance together.
                if (!effectContext.immediate && this.parallelizedEffect)
                {
                    effectContext.DebugContext?.LogParallelExecutionBegin(targetsInRange.Count);
                    
                    List<UniTask> tasks = new();
                    
                    foreach (Target target in targetsInRange)
                    {
                        // Each target gets its own clone, so concurrent chains don't share one
                        // target list.
                        CardEffectContext targetEffectContext = effectContext.CloneWithSingleTarget(target);
                        if (effectContext.DebugContext != null)
                        {
                            // One debug sub-entry per target, titled with the target's text form,
                            // keeps the interleaved logs apart.
                            var debugContext = effectContext.DebugContext.AddSubContextEntry();
                            debugContext.SetCustomTitle($"{target}");
                            targetEffectContext.SetDebugContext(debugContext);
                        }
                        var task = this.ApplyAreaEffects(targetEffectContext, previewContext, cancellationToken);
                        tasks.Add(task);
                    }
                
                    // Polls once per Update frame until no task is still Pending; a faulted or
                    // cancelled task is no longer Pending, and cancellationToken ends the wait
                    // itself.
                    await UniTask.WaitWhile(() =>
                    {
                        foreach (var task in tasks)
                        {
                            if (task.Status == UniTaskStatus.Pending)
                            {
                                return true;
                            }
                        }
                        return false;
                    }, PlayerLoopTiming.Update, cancellationToken);
                    effectContext.DebugContext?.LogParallelExecutionEnd();
                }
                else
                {
                    // Sequential branch: with three targets in range, the whole effect list
                    // finishes on the first target before the second starts.
                    if (targetsInRange.Count > 0)
                    {
                        foreach (var target in targetsInRange)
                        {
                            var targetEffectContext = effectContext.CloneWithSingleTarget(target);
                            await this.ApplyAreaEffects(targetEffectContext, previewContext, cancellationToken);
                        }
                    }
                    else if (previewContext != null)
                    {
                        // With nothing in range, a preview still runs the effects once on the
                        // unsplit context so their outcome can be shown; outside a preview nothing
                        // happens.
                        await this.ApplyAreaEffects(effectContext, previewContext, cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Appends to targetsInRange without clearing it; a character in range of two source
        /// targets is added twice and so receives the effects twice.
        /// </summary>
        private void ComputeEffectRange(List<Target> targetsInRange, CardEffectContext effectContext,
            PreviewContext previewContext = null)
        {
            // Skips everything when there are no selected targets, unless applyToSelf is set and a
            // card user exists.
            if (effectContext.HasTargets() || (this.applyToSelf && effectContext.CardUser != null))
            {
                TargetList targetList;
                if (this.applyToSelf)
                {
                    targetList = new TargetList(new Target(effectContext.CardUser));
                }
                else
                {
                    targetList = effectContext.targets;
                }

                foreach (Target target in targetList.targets)
                {
                    // The cell list is taken from a shared pool and released at the end of each
                    // source target's pass, after the preview has read it.
                    var navigationNodeList = ListPools.navigationCellPool.Get();
                    this.effectRange.ComputeEffectRange(effectContext, target, navigationNodeList);
                    
                    foreach (var nodeInRange in navigationNodeList)
                    {
                        using (ListPool<ICharacter>.Get(out List<ICharacter> characters))
                        {
                            if (this.characterFilter == CharacterFilter.None)
                            {
                                targetsInRange.Add(new Target(nodeInRange));
                                continue;
                            }
                            // Only characters whose life component is not dead are gathered from
                            // the cell.
                            nodeInRange.FindAnchorsWithComponent(characters, character => !character.LifeComponent.IsDead());
                            foreach (var characterInRange in characters)
                            {
                                if (characterInRange.MatchFilter(this.characterFilter, MatchingPolicy.Any))
                                {
                                    targetsInRange.Add(new Target(characterInRange));
                                }
                            }
                        }
                    }

                    // The range preview is recorded only when a preview context was passed to this
                    // method.
                    previewContext?.AddRangePreview(navigationNodeList);
                    ListPools.navigationCellPool.Release(navigationNodeList);
                }
            }
        }

        private async UniTask ApplyAreaEffects(CardEffectContext cardEffectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken)
        {
            // Nested effects run in list order on the same per-target context, each awaited before
            // the next.
            foreach (CardEffectBase cardEffect in this.areaEffects)
            {
                await cardEffect.ApplyEffect(cardEffectContext, cancellationToken, previewContext);
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext, bool effectApplied)
        {
            // Forwards only before the effect is applied; afterwards the nested effects are not
            // asked to prepare their strings.
            if (!effectApplied)
            {
                foreach (CardEffectBase cardEffect in this.areaEffects)
                {
                    cardEffect.OnPrepareSmartString(context, previewContext, effectApplied);
                }
            }
        }
    }
}
