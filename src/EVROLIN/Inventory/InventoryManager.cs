/*
 * Keeps the current run's items and weapons and moves them to and from SaveData. On Awake it
 * restores contents from the active run save, if there is one. Items are ItemWithQuantity entries.
 * Stackable, non-unique items share one entry whose quantity grows. All other items get one entry
 * per unit with its own instance data. Item descriptors get their take, added and removed hooks
 * once per unit. Weapons become child objects under WeaponsRoot and are hidden while stored.
 * Changes to the contents raise onInventoryChanged so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using EVROLIN.Progression;
using CardEngine;

namespace EVROLIN.Inventory
{
    public class InventoryManager : MonoBehaviour, Save.ISaveInterface<InventoryManager.SaveData>
    {
        [Serializable]
        public class SaveData
        {
            [Serializable]
            public class ItemSaveData
            {
                /// <summary>
                /// Items are saved by descriptor id. On load the id is looked up through
                /// SaveManager, and entries whose descriptor cannot be found are dropped.
                /// </summary>
                public ItemId itemId;
                public int quantity;
                public ItemDescriptor.InstanceData instanceData;
            }

            public List<ItemSaveData> items = new();
            public List<HeroWeapon.SaveData> weapons = new();
        }

        /// <summary>
        /// Optional. When unassigned, WeaponsRoot falls back to this component's own transform.
        /// </summary>
        [SerializeField]
        Transform weaponsRoot;

        ProgressionManager progressionManager;
        /// <summary>
        /// A stackable, non-unique item appears as a single entry. Unique or non-stackable items
        /// appear as several entries, each with quantity 1, so counts must be summed across
        /// entries.
        /// </summary>
        readonly List<ItemWithQuantity> items = new();
        readonly HashSet<HeroWeapon> weapons = new();

        [NonSerialized]
        public UnityEngine.Events.UnityEvent onInventoryChanged = new();

        public List<ItemWithQuantity> Items => items;
        public HashSet<HeroWeapon> Weapons => weapons;

        Transform WeaponsRoot => weaponsRoot ? weaponsRoot : transform;

        void Awake()
        {
            progressionManager = GameManagers.GetManager<ProgressionManager>();
            // Without an active run save the inventory starts empty.
            if (Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null)
            {
                InitializeFromSaveData(Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.inventoryManagerData);
            }
        }

        public void ClearInventory()
        {
            items.Clear();
            foreach (var weapon in weapons)
            {
                // Stored weapons are destroyed, not just released, before the set is emptied.
                weapon.DestroyGao();
            }
            weapons.Clear();
            onInventoryChanged.Invoke();
        }

        public void WriteToSaveData(SaveData saveData)
        {
            // Clears the target lists first, so an existing SaveData can be reused without
            // duplicating entries.
            saveData.items.Clear();
            saveData.weapons.Clear();
            foreach (var item in items)
            {
                saveData.items.Add(new SaveData.ItemSaveData()
                {
                    itemId = item.item.UniqueId,
                    quantity = item.quantity,
                    instanceData = item.instanceData,
                });
            }
            foreach (var weapon in weapons)
            {
                HeroWeapon.SaveData weaponSaveData = new();
                weapon.WriteToSaveData(weaponSaveData);
                saveData.weapons.Add(weaponSaveData);
            }
        }

        public void InitializeFromSaveData(SaveData saveData)
        {
            // This only empties the collections. Existing weapon objects are not destroyed, and
            // onInventoryChanged is not invoked.
            items.Clear();
            weapons.Clear();

            foreach (var item in saveData.items)
            {
                var itemDescriptor = Save.SaveManager.Instance.FindItemDescriptor(item.itemId);
                if (itemDescriptor != null)
                {
                    // Restored entries keep their saved quantity and instance data, and no take or
                    // added hooks run on load.
                    items.Add(new(itemDescriptor, item.quantity, item.instanceData));
                }
            }

            foreach (var weapon in saveData.weapons)
            {
                // A null result is skipped, so a weapon that cannot be rebuilt disappears from the
                // inventory.
                HeroWeapon createdWeapon = HeroWeapon.CreateFromSaveData(weapon, WeaponsRoot);
                if (createdWeapon != null)
                {
                    weapons.Add(createdWeapon);
                }
            }
        }

        public void AddItem(ItemDescriptor item, int quantity)
        {
            // A unique item already held is rejected with an error, before any hook runs.
            if (item.Unique && GetItemQuantity(item) > 0)
            {
                Debug.LogError($"You are trying to add a unique item twice {item.ItemName}.");
                return;
            }

            // OnTake runs once per unit for every item, ephemeral ones included. For an ephemeral
            // item this is its whole effect, since it is never stored.
            for (int i = 0; i < quantity; ++i)
            {
                item.DoTakeItem();
            }

            // Ephemeral items leave the list unchanged and raise no change event.
            if (!item.Ephemeral)
            {
                // Instance data is created here only to test it: stackable items must return null
                // from CreateInstanceData.
                if (item.Stackable && item.CreateInstanceData() != null)
                {
                    Debug.LogError($"Failed to add item {item}. Stackable items should not have instance data.");
                    return;
                }

                // Example: adding 2 and then 3 of a stackable item gives one entry with quantity
                // 5, and DoAddedToInventory is called 5 times with null.
                if (item.Stackable && !item.Unique)
                {
                    var itemWithQuantity = items.Find(x => x.item == item);
                    if (itemWithQuantity != null)
                    {
                        itemWithQuantity.quantity += quantity;
                    }
                    else
                    {
                        items.Add(new(item, quantity));
                    }

                    for (int i = 0; i < quantity; ++i)
                    {
                        item.DoAddedToInventory(null);
                    }
                }
                else
                {
                    // Unique or non-stackable items get fresh instance data per unit, so adding 3
                    // creates 3 entries of quantity 1, each with its own data.
                    for (int i = 0; i < quantity; ++i)
                    {
                        var instanceData = item.CreateInstanceData();
                        items.Add(new(item, 1, instanceData));
                        item.DoAddedToInventory(instanceData);
                    }
                }

                onInventoryChanged.Invoke();
            }
        }

        public void AddWeapon(HeroWeapon weapon)
        {
            if (weapon.IsEquipped())
            {
                Debug.LogError($"You should unequip {weapon} before adding it to the inventory");
                return;
            }

            //by default the visual representation of the weapons are enabled.
            //we want the different weapons we stack in our inventory to be disabled by default.
            weapon.SetVisualRepresentationActive(false);
            // Weapons is a set, so adding the same weapon twice keeps one entry, but the weapon is
            // still re-parented and the event still fires.
            weapons.Add(weapon);
            // Parenting without keeping the world position, then resetting the local pose, places
            // the weapon exactly at the root's origin.
            weapon.transform.SetParent(WeaponsRoot, false);
            weapon.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            onInventoryChanged.Invoke();

            // Runs after listeners are notified, and lets progression record the weapon as an
            // unlocked starting weapon.
            progressionManager.TryAddToUnlockedStartingWeapon(weapon);
        }

        public void RemoveWeapon(HeroWeapon weapon, bool destroyWeapon)
        {
            if (weapons.Remove(weapon))
            {
                // When not destroyed, the weapon stays parented under WeaponsRoot with its visual
                // shown again, and the caller handles it from there.
                if (destroyWeapon)
                {
                    weapon.DestroyGao();
                }
                else
                {
                    weapon.SetVisualRepresentationActive(true);
                }
                onInventoryChanged.Invoke();
            }
            else
            {
                Debug.LogError($"You are trying to remove {weapon} from the inventory but it is not there");
            }
        }

        /// <summary>
        /// Return the number of <paramref name="item"/>s in the inventory.
        /// </summary>
        public int GetItemQuantity(ItemDescriptor item)
        {
            // Sums over every entry, because unique and non-stackable items are split into several
            // entries. A null item gives 0.
            int result = 0;
            if (item != null)
            {
                foreach (var itemWithQuantity in items)
                {
                    if (itemWithQuantity.item == item)
                    {
                        result += itemWithQuantity.quantity;
                    }
                }
            }
            return result;
        }

        public void RemoveItem(ItemDescriptor item, int quantity = 1)
        {
            // Example: entries of quantity 1 and 1, removing 2. The first pass takes 1 from the
            // first entry and deletes it, and the second pass does the same with the next entry.
            // Hooks receive each entry's own instance data.
            int count = 0;
            while (quantity > count)
            {
                var itemWithQuantity = items.Find(x => x.item == item);
                if (itemWithQuantity != null)
                {
                    int removed = Math.Min(quantity - count, itemWithQuantity.quantity);
                    count += removed;
                    itemWithQuantity.quantity -= removed;
                    for (int i = 0; i < removed; ++i)
                    {
                        itemWithQuantity.item.DoRemovedFromInventory(itemWithQuantity.instanceData);
                    }
                    if (itemWithQuantity.quantity <= 0)
                    {
                        items.Remove(itemWithQuantity);
                    }
                }
                else
                {
                    // Running out stops the loop after removing what was there. The event still
                    // fires if at least one unit was removed.
                    Debug.LogError($"You are trying to remove {quantity} {item.name} but you had only {count}");
                    break;
                }
            }

            if (count > 0)
            {
                onInventoryChanged.Invoke();
            }
        }

        /// <summary>
        /// Returns the upgrade item configured for the card's rarity, but only if at least one is
        /// held. It returns null for cards at max level, for other rarities, or when none is held.
        /// </summary>
        public ItemDescriptor FindMatchingItemCardForUpgrade(CardInstance cardInstance)
        {
            if (cardInstance.HasReachMaxUpgradeLevel())
            {
                return null;
            }

            CardRarity cardRarity = cardInstance.CardDescriptor.Rarity;

            ItemDescriptor matchingCardForUpgradItem = cardRarity switch
            {
                CardRarity.Common => GlobalSettings.ProgressionSettings.commonCardUpgradeItem,
                CardRarity.Rare => GlobalSettings.ProgressionSettings.rareCardUpgradeItem,
                CardRarity.Legendary => GlobalSettings.ProgressionSettings.legendaryCardUpgradeItem,
                _ => null
            };

            foreach (ItemWithQuantity item in items)
            {
                if (item.item == matchingCardForUpgradItem)
                {
                    return item.item;
                }
            }

            return null;
        }
    }
}
