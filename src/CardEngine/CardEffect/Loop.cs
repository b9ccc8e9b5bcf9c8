/*
 * Runs a list of child effects again and again in order, awaiting each child before the next one
 * starts. It stops after a set number of rounds or once any of this effect's conditions fails. A
 * small struct keeps the loop state: the round counter, and the count that is evaluated once when
 * the loop starts. Attack detection, weapon collection, help data and card-text arguments are
 * passed through to the children.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Serialization;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class Loop : CardEffectBase, IMonsterEffect
    {
        private enum LoopPolicy
        {
            FixedNumberOfTimes,
            WhileEffectConditionIsTrue
        }

        /// <summary>
        /// A mutable struct that holds the round counter. It works only while it is kept in a local
        /// variable and its Evaluate is called on that variable, so that i++ persists from one
        /// round to the next.
        /// </summary>
        private struct LoopContext
        {
            private Loop loopEffect;
            private int loopCount;
            private int i;

            /// <summary>
            /// The count expression is evaluated once here, so changes made by child effects during
            /// the loop do not change the number of rounds.
            /// </summary>
            public LoopContext(Loop loopEffect, CardEffectContext effectContext)
            {
                this.loopEffect = loopEffect;
                this.loopCount = 0;
                this.i = 0;
                if (loopEffect.loopPolicy == LoopPolicy.FixedNumberOfTimes)
                {
                    this.loopCount = loopEffect.loopCount.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
                }
            }

            public bool Evaluate(CardEffectContext effectContext)
            {
                if (loopEffect.loopPolicy == LoopPolicy.FixedNumberOfTimes)
                {
                    // With a count of 3, this returns true for i equal to 0, 1 and 2, and false on
                    // the fourth call. A count of zero or less runs no rounds.
                    return i++ < loopCount;
                }
                
                if (loopEffect.loopPolicy == LoopPolicy.WhileEffectConditionIsTrue)
                {
                    // Checked before every round, including the first. With an empty condition
                    // list this returns true every time, so the loop only ends when the child
                    // effects make a condition fail.
                    foreach (var fullFillable in loopEffect.effectConditions)
                    {
                        if (!fullFillable.IsFullfill(effectContext))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                return false;
            }
        }
        
        [SerializeField] private LoopPolicy loopPolicy;
        [SerializeField] private IntExpression<CardEffectExpressionContext> loopCount = new IntExpression<CardEffectExpressionContext>();
        [UnityEngine.SerializeReference] private List<CardEffectBase> effects = new List<CardEffectBase>();
        
        public static IEnumerable<Type> GetCardEffectClasses()
        {
            return Helpers.Class.GetDerivedClass<CardEffectBase>();
        }
        public override bool SupportPreview => true;

        /// <summary>
        /// Reports an attack if any child effect is one.
        /// </summary>
        public override bool IsAttackEffect()
        {            
            foreach (var effect in effects)
            {
                if (effect.IsAttackEffect())
                {
                    return true;
                }
            }

            return false;
        }
        
        public override void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons, CardEffectContext effectContext)
        {
            base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            foreach (var effect in effects)
            {
                effect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (var effect in effects)
            {
                effect.CollectHelpData(helpDatas);
            }
        }
        
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, 
            PreviewContext previewContext =null, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Built before the first round so that the fixed count is taken from the context as it
            // stands when the loop starts.
            var context = new LoopContext(this, effectContext);
            
            while (context.Evaluate(effectContext))
            {
                foreach (var effect in effects)
                {
                    await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
                }
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext, bool effectApplied)
        {
            // Arguments come from the children only before the effect is applied. They are
            // collected once and not per round.
            if (!effectApplied)
            {
                foreach (var effect in effects)
                {
                    effect.OnPrepareSmartString(context, previewContext, effectApplied);
                }
            }
        }
    }
}
