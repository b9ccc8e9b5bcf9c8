/*
 * Branches between two lists of child effects. This effect's own effectConditions act as the test:
 * if every condition holds, the first list runs, and otherwise the second list runs. Within the
 * chosen list, the child effects run one after another, and each is awaited before the next
 * starts. Attack detection, weapon collection, help data and card-text arguments are gathered from
 * both lists, whichever branch would actually run.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using EVROLIN.GameUI;
using UnityEngine.Serialization;
using CardEngine.CardCondition;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class EffectSelector : CardEffectBase, IMonsterEffect
    {
        
        /// <summary>
        /// The child effects that run when every condition holds.
        /// </summary>
        [UnityEngine.SerializeReference] private List<CardEffectBase> effectsIfConditionTrue = new List<CardEffectBase>();
        /// <summary>
        /// The child effects that run when any condition fails.
        /// </summary>
        [UnityEngine.SerializeReference] private List<CardEffectBase> effectsElse = new List<CardEffectBase>();
        
        public static IEnumerable<Type> GetCardEffectClasses()
        {
            return Helpers.Class.GetDerivedClass<CardEffectBase>();
        }
        public override bool SupportPreview => true;

        /// <summary>
        /// Returns true. The conditions are instead read by IsConditionFullfill to pick a branch.
        /// </summary>
        public override bool IgnoreEffectConditions => true;

        /// <summary>
        /// Reports an attack if any child in either branch is an attack, even one that the current
        /// condition would skip.
        /// </summary>
        public override bool IsAttackEffect()
        {            
            foreach (var effect in effectsIfConditionTrue)
            {
                if (effect.IsAttackEffect())
                {
                    return true;
                }
            }
            foreach (var effect in effectsElse)
            {
                if (effect.IsAttackEffect())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the weapons of both branches on top of this effect's own, so the result covers
        /// either outcome.
        /// </summary>
        public override void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons, CardEffectContext effectContext)
        {
            base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            foreach (var effect in effectsIfConditionTrue)
            {
                effect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            }
            foreach (var effect in effectsElse)
            {
                effect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (var effect in effectsIfConditionTrue)
            {
                effect.CollectHelpData(helpDatas);
            }
            foreach (var effect in effectsElse)
            {
                effect.CollectHelpData(helpDatas);
            }
        }
        
        /// <summary>
        /// The condition is checked once, before any child runs. A child that changes the state
        /// tested by the conditions does not switch branches partway through.
        /// </summary>
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, 
            PreviewContext previewContext =null, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (IsConditionFullfill(effectContext))
            {
                effectContext.DebugContext?.AmendLastEffectBeginMessage("Condition True");
                foreach (var effect in effectsIfConditionTrue)
                {
                    await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
                }
            }
            else
            {
                effectContext.DebugContext?.AmendLastEffectBeginMessage("Condition False");
                foreach (var effect in effectsElse)
                {
                    await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
                }
            }
        }
        
        /// <summary>
        /// Returns false at the first condition that fails. An empty condition list counts as
        /// fulfilled, so the first branch runs.
        /// </summary>
        private bool IsConditionFullfill(CardEffectContext effectContext)
        {
            foreach (var fullFillable in effectConditions)
            {
                if (!fullFillable.IsFullfill(effectContext))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Card-text arguments come from both branches, and only before the effect has been
        /// applied. After it is applied, nothing is set here.
        /// </summary>
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext, bool effectApplied)
        {
            if (!effectApplied)
            {
                foreach (var effect in effectsIfConditionTrue)
                {
                    effect.OnPrepareSmartString(context, previewContext, effectApplied);
                }

                foreach (var effect in effectsElse)
                {
                    effect.OnPrepareSmartString(context, previewContext, effectApplied);
                }
            }
        }
    }
}
