/*
 * Electrocutes outward from the card user's own cell. It uses an evaluated range and the base
 * damage, passes them to the damage propagation manager, and publishes range and damage to the
 * preview.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    internal class ElectrocuteFromCardUser : ElectrocuteBase
    {
        [SerializeField] 
        private IntExpression<CardEffectExpressionContext> electrocutionRange = new IntExpression<CardEffectExpressionContext>(0);
        [SerializeField]
        private string rangeToken = "range";
        [SerializeField]
        private string descriptionToken = "damage";
        [SerializeField] 
        private bool startOnWeaponTip = true;
        
        protected override async UniTask DoApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // The range is published even when there is no card user.
            int range = electrocutionRange.Evaluate(() => new CardEffectExpressionContext(effectContext));
            previewContext?.SetSmartStringArg(rangeToken, range);

            if (effectContext.CardUser != null)
            {
                int baseDamage = ComputeBaseDamage(effectContext);
                Vector3 startPos = effectContext.CardUser.NavigationAnchor.CurrentCell.GetPosition();
                // The visual start moves to the weapon tip only during real play with a weapon.
                // Previews always start from the user's cell position.
                if (previewContext == null && startOnWeaponTip && effectContext.Weapon != null)
                {
                    startPos = effectContext.Weapon.GetWeaponTipTransform().position;
                }
                // Propagation always starts from the user's cell; startPos only changes where the
                // effect originates in space.
                await effectContext.DamagePropagationManager.ElectrocuteFromCell(effectContext.CardUser.NavigationAnchor.CurrentCell, startPos, baseDamage, range, characterFilter, effectContext.characterDamaged, effectContext, previewContext, cancellationToken);
                
                previewContext?.SetSmartStringArg(descriptionToken, $"<color=red>{baseDamage}</color>");
            }
        }
    }
}
