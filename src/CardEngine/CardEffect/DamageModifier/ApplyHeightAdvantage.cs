/*
 * Adds bonus damage for each height level the card user stands above the target cell, scaled by
 * the weapon's heightAdvantage attribute. With no weapon the damage is unchanged.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class ApplyHeightAdvantage : DamageModifierBase, ITargetDamageModifier
    {
        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            int heightDiff = Mathf.RoundToInt(effectContext.CardUser.NavigationAnchor.CurrentCell.GetPosition().y -
                                              target.cell.GetPosition().y);

            // Example: a user at y 3, a target at y 1 and heightAdvantage 2 add 4 damage. A user
            // standing lower adds nothing.
            if (effectContext.Weapon != null)
                damage += Math.Max(heightDiff, 0) * effectContext.Weapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.heightAdvantage);

            return damage;
        }
    }
}
