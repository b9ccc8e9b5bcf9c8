/*
 * Applies a configured attribute modifier either to each targeted character or to one shared
 * attributes component: the battle manager's, or the progression manager's exploration attributes.
 * It also puts the modifier's value into a localized string under the configured token. In the
 * Heroes case, the modifier expression is evaluated once per target with that character in the
 * context, so heroes can receive different values. The shared-component case and the description
 * both evaluate with a null target.
 */
using System.Collections;
using System.Collections.Generic;
using GameplayAttributes;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Inventory.ItemEffect
{
    [System.Serializable]
    public class ApplyAttributeModifier : ItemEffectBase
    {
        /// <summary>
        /// Holds both the modifier expression and the token name under which its value is published
        /// in the description.
        /// </summary>
        [SerializeField] private SerializedModifierWithSmartStringToken<ItemEffectWithTargetExpressionContext> modifier = new();
        
        [SerializeField] private ModifierTarget target;
        /// <summary>
        /// Selects where the evaluated modifier is added; only Heroes uses the effect's target
        /// list.
        /// </summary>
        private enum ModifierTarget
        {
            Heroes,
            BattleAttributes, // Attributs de la prison initial (pv, armure...)
            ExplorationAttributes, // Nombre max de temps d'exploration, bonus de loot
        }

        protected override IEnumerator OnApplyEffect(ItemEffectContext effectContext)
        {
            if (this.target == ModifierTarget.Heroes)
            {
                foreach (var target in effectContext.targets)
                {
                    // Evaluated inside the loop so that expressions reading Target yield the value
                    // for this character.
                    var modifier = this.modifier.modifier.Evaluate(() => new ItemEffectWithTargetExpressionContext(effectContext, target));
                    target.AttributesComponent.AddModifier(modifier);
                }
            }
            else
            {
                IAttributesComponent attributesComponent = null;
                if (this.target == ModifierTarget.BattleAttributes)
                {
                    attributesComponent = effectContext.battleManager.AttributesComponent;
                }
                else if (this.target == ModifierTarget.ExplorationAttributes)
                {
                    attributesComponent = effectContext.progressionManager.ExplorationAttributes;
                }
                // The target is null here, so an expression that reads Target gets null in this
                // branch.
                var modifier = this.modifier.modifier.Evaluate(() => new ItemEffectWithTargetExpressionContext(effectContext, null));
                attributesComponent.AddModifier(modifier);
            }
            // Ends the coroutine after one frame.
            yield return null;
        }
        
        protected override void OnPrepareSmartString(LocalizedString smartString, ItemEffectContext effectContext)
        {
            // The description always evaluates with a null target, so a value that depends on
            // Target can differ from what heroes actually receive.
            var modifier = this.modifier.modifier.Evaluate(() => new ItemEffectWithTargetExpressionContext(effectContext, null));
            smartString.Add(this.modifier.modifierValueToken, new StringVariable()
            {
                Value = modifier.GetGenericValue().ToString()
            });
        }
    }
}
