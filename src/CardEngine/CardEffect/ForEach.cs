/*
 * Abstract base for effects that run a nested effect list once per character and expose the
 * current character to expressions as "CurrentCharacter". It forwards attack detection, weapon
 * collection and help data to the nested effects. It declares that variable as an ICharacter
 * through CollectAdditionalVariables. Subclasses choose which characters to visit and add and
 * remove the variable around the passes.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using CardEngine.Debugging;
using EVROLIN;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Profiling;

namespace CardEngine.CardEffect
{
    [Serializable]
    public abstract class ForEach : CardEffectBase, IMonsterEffect, IAdditionalVariablesCollector
    {
        /// <summary>
        /// Subclasses add this variable before running the nested effects and remove it afterwards,
        /// so the name must stay in step with CollectAdditionalVariables.
        /// </summary>
        protected const string CurrentCharacterVariableName = "CurrentCharacter";

        public static IEnumerable<Type> GetCardEffectClasses() => Helpers.Class.GetDerivedClass<CardEffectBase>();

        [SerializeReference]
        protected List<CardEffectBase> effects = new();

        public override bool SupportPreview => true;

        protected virtual string InfoBoxText => "The current character will be available in Expression as 'CurrentCharacter'.\n" +
                                                "In case of multiple effects, all the effects are applied for the first character, " +
                                                "and then we move on the next one";

        public override bool IsAttackEffect()
        {
            // A single nested attack makes the whole loop count as an attack; an empty list gives
            // false.
            foreach (CardEffectBase cardEffect in this.effects)
            {
                if (cardEffect.IsAttackEffect())
                {
                    return true;
                }
            }
            return false;
        }

        public override void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons, CardEffectContext effectContext)
        {
            base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            foreach (CardEffectBase cardEffect in this.effects)
            {
                cardEffect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (CardEffectBase cardEffect in this.effects)
            {
                cardEffect.CollectHelpData(helpDatas);
            }
        }

        public virtual void CollectAdditionalVariables(Dictionary<string, IAdditionalVariableInfo> additionalVariables)
        {
            // Dictionary.Add throws if the key is already present, so a collector already holding
            // CurrentCharacter would fail here.
            additionalVariables.Add(CurrentCharacterVariableName, new AdditionalVariablesHolder(typeof(ICharacter)));
        }
    }
}
