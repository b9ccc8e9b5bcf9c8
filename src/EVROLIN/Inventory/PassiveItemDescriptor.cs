/*
 * Passive item descriptor that, while an instance sits in the inventory, keeps attribute modifiers
 * applied to the exploration attributes and to the battle manager's attributes. On addition, each
 * declared modifier is evaluated and added, and its returned ModifierID is stored in that
 * instance's data. On removal, the stored IDs are used to find and remove exactly those modifiers.
 * Description generation evaluates the same modifiers to publish their values under their tokens.
 */
using System;
using System.Collections.Generic;
using Battle;
using ExpressionEngine;
using GameplayAttributes;
using Helpers;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Inventory
{
    [CreateAssetMenu(fileName = "new passive item", menuName = "Shining Legacy/Item/Passive Item", order = 1)]
    public class PassiveItemDescriptor : ItemDescriptor, ILootTableElement
    {
        private const string modifiersTabGroup = "Modifiers";

        [SerializeField] private bool unique = true;
        public override bool Unique => unique;
        [SerializeField] private bool canBeRemovedFromInventory = true;
        public override bool CanBeRemovedFromInventory => canBeRemovedFromInventory;

        /// <summary>
        /// Each entry pairs a modifier expression with an optional description token.
        /// </summary>
        [SerializeField] private List<SerializedModifierWithSmartStringToken<MyContext>> explorationModifiers = new();
        [SerializeField] private List<SerializedModifierWithSmartStringToken<MyContext>> battleManagerModifiers = new();
        
        /// <summary>
        /// Adds nothing to ContextWithAttributes, so modifier expressions here only see what that
        /// base exposes.
        /// </summary>
        [Serializable]
        private class MyContext : ContextWithAttributes
        {
            
        }
        
        /// <summary>
        /// Per-instance record of the modifier IDs this item added, needed to undo exactly those
        /// modifiers on removal.
        /// </summary>
        public class MyInstanceData : InstanceData
        {
            public List<ModifierID> battleAttributesModifiers = new();
            public List<ModifierID> explorationAttributesModifiers = new();
        }

        public override InstanceData CreateInstanceData()
        {
            return new MyInstanceData();
        }

        /// <summary>
        /// Never stackable, so each copy gets its own instance data and its own set of modifiers.
        /// </summary>
        public override bool Stackable => false;

        /// <summary>
        /// Requires both managers to be registered. Instance data of any other type is ignored, so
        /// no modifiers are added.
        /// </summary>
        protected override void OnAddedToInventory(InstanceData instanceData)
        {
            base.OnAddedToInventory(instanceData);
            if (instanceData is MyInstanceData myInstanceData)
            {
                var progressionManager = GameManagers.GetManager<Progression.ProgressionManager>();
                var battleManager = GameManagers.GetManager<BattleManager>();
                foreach (var declaredExplorationModifier in explorationModifiers)
                {
                    // A fresh context is built per evaluation.
                    var explorationModifier = declaredExplorationModifier.modifier.Evaluate(() => new MyContext());
                    var modifierID = progressionManager.ExplorationAttributes.AddModifier(explorationModifier).ModifierID;
                    myInstanceData.explorationAttributesModifiers.Add(modifierID);
                }
                foreach (var declaredBattleManagerModifier in battleManagerModifiers)
                {
                    var battleManagerModifier = declaredBattleManagerModifier.modifier.Evaluate(() => new MyContext());
                    var modifierID = battleManager.AttributesComponent.AddModifier(battleManagerModifier).ModifierID;
                    myInstanceData.battleAttributesModifiers.Add(modifierID);
                }
            }
        }

        /// <summary>
        /// Each stored ID is looked up in the component it was added to. A missing modifier is only
        /// logged, and the rest are still removed.
        /// </summary>
        protected override void OnRemovedFromInventory(InstanceData instanceData)
        {
            base.OnRemovedFromInventory(instanceData);

            if (instanceData is MyInstanceData myInstanceData)
            {
                var progressionManager = GameManagers.GetManager<Progression.ProgressionManager>();
                var battleManager = GameManagers.GetManager<BattleManager>();
                foreach (var modifierID in myInstanceData.battleAttributesModifiers)
                {
                    var reference = battleManager.AttributesComponent.FindModifierReference(modifierID);
                    if (reference != null)
                    {
                        battleManager.AttributesComponent.RemoveModifier(reference);
                    }
                    else
                    {
                        Debug.LogError($"Modifier with ID {modifierID} not found in BattleManager attributes component.");   
                    }
                }
                foreach (var modifierID in myInstanceData.explorationAttributesModifiers)
                {
                    var reference = progressionManager.ExplorationAttributes.FindModifierReference(modifierID);
                    if (reference != null)
                    {
                        progressionManager.ExplorationAttributes.RemoveModifier(reference);   
                    }
                    else
                    {
                        Debug.LogError($"Modifier with ID {modifierID} not found in Exploration attributes component.");   
                    }
                }
                // Clearing the lists makes a repeated removal call remove nothing more.
                myInstanceData.battleAttributesModifiers.Clear();
                myInstanceData.explorationAttributesModifiers.Clear();
            }
        }

        protected override void OnGenerateDescription(LocalizedString description)
        {
            base.OnGenerateDescription(description);
            foreach (var declaredExplorationModifier in explorationModifiers)
            {
                // Entries with a null or empty token are not published to the description.
                if (declaredExplorationModifier.modifierValueToken != null && declaredExplorationModifier.modifierValueToken != "")
                {
                    var explorationModifier = declaredExplorationModifier.modifier.Evaluate(() => new MyContext());
                    description.Add(declaredExplorationModifier.modifierValueToken, new StringVariable()
                    {
                        Value = explorationModifier.GetGenericValue().ToString()
                    });
                }
            }
            foreach (var declaredBattleManagerModifier in battleManagerModifiers)
            {
                if (declaredBattleManagerModifier.modifierValueToken != null && declaredBattleManagerModifier.modifierValueToken != "")
                {

                    var battleManagerModifier =
                        declaredBattleManagerModifier.modifier.Evaluate(() => new MyContext());
                    description.Add(declaredBattleManagerModifier.modifierValueToken, new StringVariable()
                    {
                        Value = battleManagerModifier.GetGenericValue().ToString()
                    });
                }
            }
            
        }
    }
}
