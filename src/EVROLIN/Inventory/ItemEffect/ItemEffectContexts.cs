/*
 * ItemEffectContext bundles what an effect needs: targets, managers, decks and named variables.
 * The expression contexts build on it so item expressions can read battle attributes, typed named
 * variables and, optionally, one target character.
 */
using System.Collections.Generic;
using Battle;
using CardEngine;
using ExpressionEngine;
using Helpers;
using EVROLIN.Progression;
using EVROLIN.Utils;
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Inventory.ItemEffect
{
    public class ItemEffectContext
    {
        public List<ICharacter> targets;
        public BattleManager battleManager;
        public ProgressionManager progressionManager;
        public DecksManager decksManager;
        public List<VariableEntry> variables;
    }
    
    
    public class ItemEffectExpressionContext : ContextWithBattleAttributes
    {
        private readonly List<VariableEntry> variables;
        /// <summary>
        /// The base constructor reads battleManager.AttributesComponent, so battleManager must be
        /// set before any expression context is built.
        /// </summary>
        public ItemEffectExpressionContext(ItemEffectContext itemEffectContext)
            : base(itemEffectContext.battleManager.AttributesComponent)
        {
            // Keeps the same list reference, so later changes to the effect context's variables
            // are visible here.
            this.variables = itemEffectContext.variables;
        }
        
        [ShowInExpressionDocumentation]
        public int IntVariable(string variableName)
            => GetVariableValue<int>(variableName);

        [ShowInExpressionDocumentation]
        public float FloatVariable(string variableName)
            => GetVariableValue<float>(variableName);

        /// <summary>
        /// A null list returns default silently. A missing name, or a value that is not a Variable
        /// of T (for example a float variable read through IntVariable), logs an error and returns
        /// default, 0.
        /// </summary>
        private T GetVariableValue<T>(string variableName)
        {
            if (variables == null)
            {
                return default;
            }
            // Find returns the first match, so with duplicate names only the first entry is ever
            // read.
            if (variables.Find(v => v.Name == variableName)?.Value is Variable<T> variable)
            {
                return variable.Value;
            }
            Debug.LogError($"Variable {variableName} not found");
            return default;
        }
    }
    
    
    public class ItemEffectWithTargetExpressionContext : ItemEffectExpressionContext
    {
        public ItemEffectWithTargetExpressionContext(ItemEffectContext itemEffectContext, ICharacter target)
            : base(itemEffectContext)
        {
            this.target = target;
        }

        /// <summary>
        /// May be null when the context is built for previews or for non-hero targets.
        /// </summary>
        private readonly ICharacter target;
        public ICharacter Target => target;
    }
}
