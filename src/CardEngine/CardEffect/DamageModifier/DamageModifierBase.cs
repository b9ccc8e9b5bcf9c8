/*
 * Base for damage modifiers. Apply checks each serialized condition against the effect and the
 * target, and only if all of them pass does it hand the damage to the subclass's OnApply.
 * Otherwise it returns the damage unchanged, and with no conditions OnApply always runs. A target
 * context is built once per call from the effect context and released on both exits.
 */
using System;
using System.Collections.Generic;
using CardEngine.CardCondition;
using CardEngine.CardTarget;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    abstract class DamageModifierBase
    {
        [SerializeReference] private List<BaseCondition> conditions = new();
        /// <summary>
        /// Set through SetConditionType and read only by GetTargetConditionClasses, which lists the
        /// classes derived from it.
        /// </summary>
        private Type conditionType;

        private IEnumerable<Type> GetTargetConditionClasses()
        {
            return Helpers.Class.GetDerivedClass(conditionType);
        }

        public void SetConditionType<T>()
        {
            conditionType = typeof(T);
        }

        public float Apply(float damage, CardEffectContext effectContext, PreviewContext previewContext, Target target)
        {
            var targetContext = CardTargetContext.CreateFromCardEffectContext(effectContext);

            foreach (var condition in conditions)
            {
                var fullfilled = false;

                // When a condition implements both interfaces, the effect check wins. A condition
                // implementing neither counts as failed.
                if (condition is IEffectCondition effectCondition)
                {
                    fullfilled = effectCondition.IsFullfill(effectContext);
                }
                else if (condition is ITargetCondition targetCondition)
                {
                    fullfilled = targetCondition.IsFullfillForTarget(targetContext, target);
                }
                if (!fullfilled)
                {
                    // The context is released on this early exit as well.
                    CardTargetContext.ReleaseContext(targetContext);
                    return damage;
                }
            }

            CardTargetContext.ReleaseContext(targetContext);

            return OnApply(damage, effectContext, previewContext, target);
        }

        protected abstract float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target);

        public virtual void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext)
        {
            
        }
    }
}
