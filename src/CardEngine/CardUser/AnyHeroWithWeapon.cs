/*
 * Card user rule that accepts a character carrying at least one weapon matching weaponFilter. When
 * additionalCondition is set, a bool expression over that character and its chosen weapon must
 * also hold. weaponUsed decides whether GetWeaponUsed returns the attack weapon, the defend weapon
 * or none.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardUser
{
    [Serializable]
    public class AnyHeroWithWeapon : CardUserBase, IHeroCardUser, IMonsterCardUser
    {
        private enum WeaponSelection
        {
            NoWeapon,
            AttackWeapon,
            DefendWeapon
        }
        [SerializeField] private WeaponSelection weaponUsed = WeaponSelection.AttackWeapon;
        
        [SerializeField] private HeroWeapon.CategoryFlags weaponFilter;
        
        /// <summary>
        /// Fails on an empty filter, since no weapon could then match it.
        /// </summary>
        private bool ValidateWeaponFilter(HeroWeapon.CategoryFlags weaponFilter, ref string errorMessage)
        {
            if (weaponFilter == 0)
            {
                errorMessage = "You must select at least one weapon";
                return false;
            }
            return true;
        }

        /// <summary>
        /// When set, OnCanUseCard also requires expression to be true.
        /// </summary>
        [SerializeField] private bool additionalCondition;
        
        public class MyExpressionContext : ContextWithAttributes
        {
            public ICharacter CardUser { get; set; }
            public IWeapon Weapon { get; set; }
        }

        [SerializeField] private BoolExpression<MyExpressionContext> expression;

        /// <summary>
        /// Returns null for a null character or when NoWeapon is selected.
        /// </summary>
        public override IWeapon GetWeaponUsed(ICharacter character)
        {
            return weaponUsed switch
            {
                WeaponSelection.AttackWeapon => character?.GetAttackWeapon(weaponFilter),
                WeaponSelection.DefendWeapon => character?.GetDefendWeapon(weaponFilter),
                _ => null
            };
        }
        
        public override HeroWeapon.CategoryFlags GetWeaponFilter()
        {
            return weaponFilter;
        }

        public override bool OnCanUseCard(ICharacter character)
        {
            // The filter check comes first, and the expression is only evaluated for characters
            // that pass it.
            if (character.HasAnyWeaponOf(weaponFilter))
            {
                if (additionalCondition)
                {
                    // With NoWeapon selected, the expression sees a null Weapon.
                    var weapon = GetWeaponUsed(character);
                    return expression.Evaluate(()=> new MyExpressionContext()
                    {
                        CardUser = character,
                        Weapon = weapon
                    });
                }
                return true;
            }
            return false;
        }
    }
}
