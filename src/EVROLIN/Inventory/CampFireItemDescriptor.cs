/*
 * Defines a camp item asset that costs hours to use, is either consumed or kept according to its
 * usage policy, and holds an ordered list of effects of varied subclasses. ApplyCampFireEffects
 * builds one shared ItemEffectContext and runs each effect's enumerator in list order. Description
 * generation builds a second context from the global managers with no targets. It adds the hours
 * cost, lets every effect add its own text variables, and lets the base class add the item's
 * variables last. Help data gains a camp-item entry when one is configured.
 */
using CardEngine;
using ExpressionEngine;
using GameplayAttributes;
using UnityEngine;
using UnityEngine.Localization;
using EVROLIN.Inventory.ItemEffect;
using Battle;
using EVROLIN.GameUI;
using EVROLIN.Progression;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Inventory
{
    [CreateAssetMenu(fileName = "new camp fire item", menuName = "Shining Legacy/Item/CampFire Item", order = 1)]
    public class CampFireItemDescriptor : ItemDescriptor
    {
        public enum UsagePolicy
        {
            ConsumeItem,
            KeepItem,
        }

        [SerializeField] bool unique;
        /// <summary>
        /// Exposed through HoursCost and also placed in the description under the name hoursCost,
        /// so the localized text can show it.
        /// </summary>
        [SerializeField] int hoursCost = 4;
        [SerializeField] UsagePolicy usagePolicy;
        /// <summary>
        /// SerializeReference lets the list hold instances of different ItemEffectBase subclasses,
        /// and list order is the order in which effects are applied and described.
        /// </summary>
        [SerializeReference] List<ItemEffectBase> campFireEffects = new();
        [SerializeField] int targetsCount;

        static IEnumerable<Type> GetItemEffectClasses() { return Helpers.Class.GetDerivedClass<ItemEffectBase>(); }

        public int HoursCost => hoursCost;
        public int TargetsCount => targetsCount;
        public override bool Unique => unique;
        public UsagePolicy ItemUsagePolicy => usagePolicy;

        public IEnumerator ApplyCampFireEffects(List<ICharacter> targets, BattleManager battleManager, 
            ProgressionManager progressionManager, DecksManager decksManager)
        {
            // Every effect receives this same context object, so any change one effect makes to
            // its fields is visible to the effects after it.
            var effectContext = new ItemEffectContext()
            {
                targets = targets,
                battleManager = battleManager,
                progressionManager = progressionManager,
                decksManager = decksManager,
                variables = variables
            };

            foreach (var campFireEffect in campFireEffects)
            {
                // When this runs as a Unity coroutine, yielding the effect's enumerator waits for
                // that effect to finish before the next one starts.
                yield return campFireEffect.ApplyEffect(effectContext);
            }
        }

        protected override void OnGenerateDescription(LocalizedString description)
        {
            var effectContext = new ItemEffectContext()
            {
                targets = null, // this is a camp fire item, no target are expected
                battleManager = GameManagers.GetManager<BattleManager>(),
                progressionManager = GameManagers.GetManager<ProgressionManager>(),
                decksManager = GameManagers.GetManager<DecksManager>(),
                variables = variables
            };
            // Added before the effects and the base call, so hoursCost is already present for any
            // text they prepare.
            description.Add("hoursCost", new IntVariable() { Value = hoursCost });
            foreach (var campFireEffect in campFireEffects)
            {
                campFireEffect.PrepareSmartString(description, effectContext);
            }
            // Runs last, which appends the item's own variable entries after the effect-specific
            // ones.
            base.OnGenerateDescription(description);
        }

        public override void CollectHelpData(HelpDataCollection helpDatas)
        {
            base.CollectHelpData(helpDatas);

            // Without a configured help entry, only the help data added by the base class is kept.
            if (GlobalSettings.HelpSettings.campFireItem != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.campFireItem);
            }
        }
    }
}
