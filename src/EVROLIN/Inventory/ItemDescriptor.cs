/*
 * Base asset for every item: id, localized name and descriptions, and behaviour flags that
 * subclasses override. The inventory calls the public Do methods, which forward to protected
 * virtual hooks for subclasses. Both description methods build a fresh LocalizedString from the
 * asset's table entry, copy in variables, and pass it through OnGenerateDescription before
 * refreshing it. As a loot-table element, an item yields one unit when CanBeTaken allows it.
 */
using Dino.LocalizationKeyGenerator;
using GameplayAttributes;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using EVROLIN.GameUI;
using EVROLIN.Utils;

namespace EVROLIN.Inventory
{
    [Serializable]
    public struct ItemId : ICustomUniqueId
    {
        /// <summary>
        /// The 128-bit id is what InventoryManager writes to save data to find this descriptor
        /// again.
        /// </summary>
        [SerializeField] UniqueId128 id;

        public UniqueId128 Id { readonly get => id; set => id = value; }
    }

    [CreateAssetMenu(fileName = "new item", menuName = "Shining Legacy/Item/Item", order = 1)]
    public class ItemDescriptor : ScriptableObject, ILootTableElement
    {
        /// <summary>
        /// Per-unit state for non-stackable items. The base item returns null.
        /// </summary>
        [Serializable]
        public abstract class InstanceData { }

        protected const string localizationTabGroup = "Localization";
        protected const string propertiesTabGroup = "Properties";

        public Sprite itemPicture;
        [SerializeField, AutoKey("{rootName}_Name", true)] LocalizedString itemName;
        [SerializeField, AutoKey("{rootName}_Description", true)] LocalizedString itemDescription;

        [SerializeField] bool haveShortDescription;
        [SerializeField] bool useDescriptionAsShortDescription;
        [SerializeField, AutoKey("{rootName}_ShortDescription", true)] LocalizedString itemShortDescription;
        [SerializeField] ItemId uniqueID;

        /// <summary>
        /// Polymorphic variable entries. OnGenerateDescription adds them to every generated
        /// description.
        /// </summary>
        [SerializeReference] protected List<Utils.VariableEntry> variables = new();

        public Sprite AssetIcon => itemPicture;
        public ItemId UniqueID => uniqueID;
        /// <summary>
        /// By default, items are stackable, stored in the inventory, and not unique.
        /// </summary>
        public virtual bool Stackable => true;
        public virtual bool Ephemeral => false;
        public virtual bool Unique => false;
        public virtual bool CanBeRemovedFromInventory => false;
        public bool HaveShortDescription => haveShortDescription;
        public bool UseDescriptionAsShortDescription => useDescriptionAsShortDescription;
        public LocalizedString ItemName => itemName;

        public LocalizedString GenerateDescription()
        {
            // wee create a new localized string, without a reference to its LocalizationAsset.
            // therefore it won't update automatically, hence the call to RefreshString.
            var description = new LocalizedString(itemDescription.TableReference, itemDescription.TableEntryReference);
            // The short description is nested as a variable, so the full description text can
            // embed it.
            description.Add("shortDescription", itemShortDescription);
            // Enumerating the asset's LocalizedString yields its local variables as key/value
            // pairs, which are copied onto the new string.
            foreach (var item in itemDescription)
            {
                description.Add(item.Key, item.Value);
            }
            OnGenerateDescription(description);
            description.RefreshString();
            return description;
        }

        public LocalizedString GenerateShortDescription()
        {
            var description = new LocalizedString(itemShortDescription.TableReference, itemShortDescription.TableEntryReference);
            // Variables come from the main description, so both texts share the same variable set.
            foreach (var item in itemDescription)
            {
                description.Add(item.Key, item.Value);
            }
            OnGenerateDescription(description);
            description.RefreshString();
            return description;
        }

        public ItemId UniqueId => uniqueID;

        public virtual void CollectHelpData(HelpDataCollection helpDatas)
        {
        }

        /// <summary>
        /// Subclasses return data here only for non-stackable items. AddItem rejects stackable
        /// items that return data.
        /// </summary>
        public virtual InstanceData CreateInstanceData()
        {
            return null;
        }

        public void DoTakeItem()
        {
            OnTake();
        }

        public void DoAddedToInventory(InstanceData instanceData)
        {
            OnAddedToInventory(instanceData);
        }

        public void DoRemovedFromInventory(InstanceData instanceData)
        {
            OnRemovedFromInventory(instanceData);
        }

        public virtual bool CanBeTaken(InventoryManager inventoryManager)
        {
            // A unique item can be taken only while none is held. Other items can always be taken.
            return !Unique || inventoryManager.GetItemQuantity(this) <= 0;
        }

        protected virtual void OnTake()
        {
        }

        protected virtual void OnAddedToInventory(InstanceData instanceData)
        {
        }

        protected virtual void OnRemovedFromInventory(InstanceData instanceData)
        {
        }

        protected virtual void OnGenerateDescription(LocalizedString description)
        {
            description.AddVariables(variables);
        }

        /// <summary>
        /// Yields either one unit or nothing.
        /// </summary>
        public IEnumerable<ItemWithQuantity> EnumerateLoot(InventoryManager inventoryManager, System.Random randomGenerator)
        {
            if (CanBeTaken(inventoryManager))
            {
                yield return new(this, 1);
            }
        }
    }
}
