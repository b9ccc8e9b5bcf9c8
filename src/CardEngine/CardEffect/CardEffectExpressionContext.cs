/*
 * Exposes a running card effect to the expression engine. Each property reads from the wrapped
 * CardEffectContext, so an expression sees the current user, targets, upgrade level, damage totals
 * and hand size. Draw and DrawSpecificCard build one lazily through a ContextAllocator when they
 * evaluate their count expressions.
 */
using System.Collections.Generic;
using EVROLIN;
using ExpressionEngine;
using GameplayAttributes;
using UnityEngine;

namespace CardEngine.CardEffect
{
    public class CardEffectExpressionContext : ContextWithBattleAttributes,
        IAdditionalVariablesProvider
    {
        /// <summary>
        /// The base class receives the battle manager's attributes component, or null when the
        /// effect has no battle manager.
        /// </summary>
        public CardEffectExpressionContext(CardEffectContext effectContext) : base(effectContext.BattleManager != null
            ? effectContext.BattleManager.AttributesComponent
            : null)
        {
            this.effectContext = effectContext;
        }

        private readonly CardEffectContext effectContext;
        public ICharacter CardUser => effectContext.CardUser;
        /// <summary>
        /// Null unless the target list exists and holds at least one entry.
        /// </summary>
        public Target FirstTarget =>
            effectContext is { targets: not null } && effectContext.targets.Count > 0
                ? effectContext.targets.targets[0]
                : null;

        public IReadOnlyAttributesComponent CardAttributes => effectContext?.CardAttributes;
        public IWeapon Weapon => effectContext?.Weapon;


        public bool IsCardUpgraded => CardUpgradeLevel > 0;

        /// <summary>
        /// Level 0 means not upgraded, so IsCardUpgraded is true from level 1 up.
        /// </summary>
        public int CardUpgradeLevel => effectContext == null ? 0 : effectContext.CardInstance.GetUpgradeLevel();

        /// <summary>
        /// With no context, this counts as primary.
        /// </summary>
        public bool PrimaryTarget => effectContext == null || effectContext.PrimaryTargetContext;
        public int TotalBaseDamageApplied => effectContext == null ? 0 : effectContext.TotalBaseDamageApplied;

        [ShowInExpressionDocumentation("TotalTargetDamageApplied can be used when there is one and only one target")]
        public int TotalTargetDamageApplied
        {
            // Returns the damage recorded for the single target's character. With no targets it
            // returns 0 without logging. With two or more targets, or one whose character is null,
            // it logs an error and returns 0.
            get
            {
                if (effectContext is { targets: not null } && effectContext.targets.Count > 0)
                {
                    if (effectContext.targets.Count == 1 && effectContext.targets.targets[0].character!=null)
                    {
                        return effectContext.GetTargetDamage(effectContext.targets.targets[0].character);
                    }
                    else
                    {
                        Debug.LogError("TotalTargetDamageApplied should be only use when there is one and only one target");
                    }
                }

                return 0;
            }
        }

        public int NumberOfCardsInHand => effectContext != null && effectContext.CardsManager != null
            ? effectContext.CardsManager.CountCardsInHand()
            : 0;

        [ShowInExpressionDocumentation(null, false, false)]
        public Dictionary<string, IAdditionalVariableInfo> AdditionalVariables =>
            effectContext?.AdditionalExpressionVariables;

        [ShowInExpressionDocumentation()]
        public float BlackBoardValue(string valueName)
        {
            return effectContext.GetValueFromBlackBoard(valueName);
        }
    }
}
