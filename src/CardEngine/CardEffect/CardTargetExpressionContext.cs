/*
 * Exposes a card effect to expressions that are evaluated once per candidate target. Alongside the
 * card, user and damage totals from the shared effect context, it carries the target being
 * considered, so TargetCandidate and TargetBlackBoardValue refer to that one target.
 */
using System.Collections.Generic;
using EVROLIN;
using ExpressionEngine;
using GameplayAttributes;

namespace CardEngine.CardEffect
{
    public class CardTargetExpressionContext : ContextWithBattleAttributes,
        IAdditionalVariablesProvider
    {
        /// <summary>
        /// The context and target are public fields that must be filled before Allocate. Each
        /// Allocate builds a new expression context from their current values.
        /// </summary>
        public class Allocator : IContextAllocator<CardTargetExpressionContext>
        {
            public CardEffectContextBase context;
            public Target target;

            public CardTargetExpressionContext Allocate()
            {
                return new CardTargetExpressionContext(context, target);
            }
        }

        public CardTargetExpressionContext(CardEffectContextBase context, Target target) : base(context.BattleManager
            ?.AttributesComponent)
        {
            this.context = context;
            this.target = target;
        }

        private readonly Target target;
        private readonly CardEffectContextBase context;
        public ICharacter TargetCandidate => target?.character;
        public ICharacter CardUser => context.CardUser;
        public IWeapon Weapon => context?.Weapon;

        public bool IsCardUpgraded => CardUpgradeLevel > 0;

        public int CardUpgradeLevel => context == null ? 0 : context.CardInstance.GetUpgradeLevel();

        /// <summary>
        /// Read from the card instance's own attributes component, not from the effect context.
        /// </summary>
        public IReadOnlyAttributesComponent CardAttributes => context?.CardInstance.AttributesComponent;
        public int TotalBaseDamageApplied => context == null ? 0 : context.TotalBaseDamageApplied;

        /// <summary>
        /// Returns 0 when there is no context or the target has no character. Otherwise it calls
        /// GetTargetDamage, which also yields 0, with an error logged, for a character that was
        /// never recorded.
        /// </summary>
        public int TotalTargetDamageApplied =>
            context == null || TargetCandidate == null ? 0 : context.GetTargetDamage(TargetCandidate);

        public int NumberOfCardsInHand => context != null && context.CardsManager != null
            ? context.CardsManager.CountCardsInHand()
            : 0;

        public Dictionary<string, IAdditionalVariableInfo> AdditionalVariables => context?.AdditionalExpressionVariables;

        [ShowInExpressionDocumentation()]
        public float BlackBoardValue(string valueName)
        {
            return context.GetValueFromBlackBoard(valueName);
        }

        [ShowInExpressionDocumentation()]
        public float TargetBlackBoardValue(string valueName)
        {
            // Passes the target this context was built for, so each candidate reads its own
            // blackboard.
            return context.GetValueFromTargetBlackBoard(target, valueName);
        }
    }
}
