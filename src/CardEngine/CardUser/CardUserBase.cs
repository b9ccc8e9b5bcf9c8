/*
 * Base for rules deciding whether a character may use a card. CanUseCard first checks each
 * serialized user condition against the character and battle manager, then defers to the
 * subclass's OnCanUseCard.
 */
using System;
using System.Collections.Generic;
using EVROLIN;
using UnityEngine;
using ValueExpression = ExpressionEngine.ValueExpression<CardEngine.CardEffect.CardEffectExpressionContext, int>;

namespace CardEngine.CardUser
{
    [Serializable]
    public abstract class CardUserBase
    {
        [SerializeReference] private List<CardEngine.CardCondition.IUserCondition> userConditions = new();

        public abstract bool OnCanUseCard(ICharacter character);
        /// <summary>
        /// Stops at the first failing condition; a null list is skipped and an empty one passes,
        /// leaving the result to OnCanUseCard.
        /// </summary>
        public bool CanUseCard(ICharacter character, Battle.BattleManagerBase battleManager)
        {
            if (userConditions!=null)
            {
                foreach (var condition in userConditions)
                {
                    if (!condition.IsFullfillForCardUser(character, battleManager))
                        return false;
                }
            }
            return OnCanUseCard(character);
        }

        /// <summary>
        /// Defaults to no weapon filter and no weapon used.
        /// </summary>
        public virtual HeroWeapon.CategoryFlags GetWeaponFilter() { return HeroWeapon.CategoryFlags.None; }
        public virtual IWeapon GetWeaponUsed(ICharacter character) { return null; }
        
        protected virtual IEnumerable<Type> GetUserConditionClasses()
        {
            return Helpers.Class.GetDerivedClass<CardEngine.CardCondition.IUserCondition>();
        }
    }
}
