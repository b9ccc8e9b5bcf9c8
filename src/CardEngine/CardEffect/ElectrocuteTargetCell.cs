/*
 * Electrocutes from each target's cell in turn, awaiting each propagation before starting the
 * next. It publishes the base damage and the largest range to the preview, with any conductor
 * modifier applied.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    internal class ElectrocuteTargetCell : ElectrocuteBase
    {
        [SerializeField] 
        private IntExpression<CardEffectExpressionContext> electrocutionRange = new IntExpression<CardEffectExpressionContext>(0);
        [SerializeField]
        private string rangeToken = "range";
        [SerializeField]
        private string descriptionToken = "damage";

        protected override async UniTask DoApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            int range = electrocutionRange.Evaluate(() => new CardEffectExpressionContext(effectContext));
            // For preview text, a range of 0 is replaced by the global
            // electricityPropagationDistance, while the raw range, possibly 0, is still passed to
            // ElectrocuteFromCell.
            int smartStringRange = range == 0 ? GlobalSettings.GameplaySettings.electricityPropagationDistance : range;
            int biggestSmartStringRange = smartStringRange;
            // Skipped when weapon damage is wanted but there is no card user, because
            // ComputeBaseDamage would dereference it.
            if (applyWeaponDamage == WeaponDamageType.None || effectContext.CardUser != null)
            {
                int baseDamage = ComputeBaseDamage(effectContext);

                if (effectContext.HasTargets())
                {
                    foreach (Target target in effectContext.targets.targets)
                    {
                        Vector3 origin = effectContext.DamagePropagationManager.GetElectricityOrigin(target);
                        // Example: a displayed range of 3 that one target's modifier raises to 5
                        // makes the preview show 5.
                        int rangeWithConductorModifier = EVROLIN.DamagePropagationManagerBase.ApplyConductorModifier(target.character, smartStringRange);
                        if (rangeWithConductorModifier > biggestSmartStringRange)
                        {
                            biggestSmartStringRange = rangeWithConductorModifier;
                        }
                        await effectContext.DamagePropagationManager.ElectrocuteFromCell(target.cell, origin, baseDamage, range, characterFilter, effectContext.characterDamaged, effectContext, previewContext, cancellationToken);
                    }    
                }
                previewContext?.SetSmartStringArg(descriptionToken, $"<color=red>{baseDamage}</color>");
            }

            if (previewContext != null && !string.IsNullOrEmpty(rangeToken))
            {
                previewContext?.SetSmartStringArg(rangeToken, biggestSmartStringRange);    
            }
        }
    }
}
