/*
 * Effect and target condition that passes when the context carries a weapon matching the
 * serialized category flags. With no weapon it fails.
 */
using System;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class CardUserMatchWeaponFilter : BaseCondition, IEffectCondition, ITargetCondition
    {
        /// <summary>
        /// Category flags set in the inspector; the weapon's MatchFilter decides whether they
        /// match.
        /// </summary>
        [SerializeField] private HeroWeapon.CategoryFlags weaponFilter;

        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return IsFullfillCommon(effectContext);
        }

        public bool IsFullfillForTarget(CardTarget.CardTargetContext targetContext, Target target)
        {
            return IsFullfillCommon(targetContext);
        }

        bool IsFullfillCommon(CardEffect.CardEffectContextBase context)
        {
            return context.Weapon is not null && context.Weapon.MatchFilter(weaponFilter);
        }
    }
}
