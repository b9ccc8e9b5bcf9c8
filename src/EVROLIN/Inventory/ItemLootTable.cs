/*
 * ScriptableObject loot table that turns weighted or chance-based entries into a list of items
 * with quantities. Entries point either to item descriptors or to other loot tables, both through
 * ILootTableElement, so tables nest, and each nested roll calls GenerateLoot again. Chance
 * expressions are evaluated against ExpressionContext, which exposes run progress and the
 * inventory count of the entry's element. The loot policy decides whether entries roll
 * independently, stop at the first success, or draw exactly one entry by weight. Stackable results
 * are merged by item as they are collected.
 */
using System;
using System.Collections.Generic;
using ExpressionEngine;
using Helpers;
using UnityEngine;

namespace EVROLIN.Inventory
{
    [CreateAssetMenu(fileName = "Item LootTable", menuName = "Shining Legacy/Item loot table", order = 1)]
    public class ItemLootTable : ScriptableObject, ILootTableElement
    {

        /// <summary>
        /// MultiLoot rolls every entry independently, FirstLoot stops at the first entry that
        /// succeeds, and SingleLoot picks one entry by relative weight.
        /// </summary>
        public enum LootPolicy
        {
            SingleLoot,
            MultiLoot,
            FirstLoot
        }

        [SerializeField] private LootPolicy lootPolicy;

        /// <summary>
        /// Applies only to MultiLoot; zero or a negative value means no cap.
        /// </summary>
        [SerializeField] private int maxNumberOfLoot = 0;

        /// <summary>
        /// SerializeReference allows the list to hold different entry subclasses, both item entries
        /// and nested table entries.
        /// </summary>
        [SerializeReference] private List<LootTableEntryBase> lootTable;

        private static IEnumerable<Type> GetLootTableEntryClasses()
        {
            return Class.GetDerivedClass<LootTableEntryBase>();
        }

        /// <summary>
        /// Each value falls back to 0 when its manager or the active run save is absent.
        /// </summary>
        public class ExpressionContext : ContextWithAttributes
        {
            private readonly EVROLIN.Progression.IntelsManager intelsManager;
            private readonly InventoryManager inventoryManager;
            private readonly ILootTableElement lootTableElement;
            public ExpressionContext(InventoryManager inventoryManager, ILootTableElement lootTableElement)
            {
                this.intelsManager = GameManagers.GetManager<EVROLIN.Progression.IntelsManager>();
                this.inventoryManager = inventoryManager;
                this.lootTableElement = lootTableElement;
            }
            
            public int IntelCount => intelsManager ? intelsManager.Intels.Count : 0;
            public int DaysOnTheIsland => Save.RunSaveData.ActiveSave?.numberOfDaysSpentOnTheIsland ?? 0;
            public int OpenChestCount => Save.RunSaveData.ActiveSave?.openChests.Count ?? 0;
            public int DiscoveredPortalCount => Save.RunSaveData.ActiveSave?.portalsCoordinates.Count ?? 0;
            [ShowInExpressionDocumentation("This will return 0 for loot table")]
            public int ItemCount => inventoryManager ? inventoryManager.GetItemQuantity(lootTableElement as ItemDescriptor) : 0;
        }

        [Serializable]
        private abstract class LootTableEntryBase
        {
            public abstract ILootTableElement Loot
            {
                get;
            }
            
            /// <summary>
            /// quantityMin and quantityMax form an inclusive range, because Next is called with
            /// quantityMax + 1; for example, min 1 and max 3 give 1, 2 or 3 rolls.
            /// </summary>
            public int quantityMin = 1;
            public int quantityMax = 1;
            /// <summary>
            /// Under MultiLoot and FirstLoot this is an independent chance passed to
            /// Helpers.Random.Chances; under SingleLoot it is a relative weight.
            /// </summary>
            public FloatExpression<ExpressionContext> chancesOfLoot = new FloatExpression<ExpressionContext>();
        }
        
        [Serializable]
        private class LootTableEntry<T> : LootTableEntryBase where T : ScriptableObject, ILootTableElement
        {
            private const int previewSize = 75;
            
            [SerializeField]
            protected T loot;
            public override ILootTableElement Loot => loot;
            
        }
        
        [Serializable]
        private class LootTable : LootTableEntry<ItemLootTable>
        {
            
        }
        
        [Serializable]
        private class Item : LootTableEntry<ItemDescriptor>
        {
            
        }

        public List<ItemWithQuantity> GenerateLoot(InventoryManager inventoryManager, System.Random randomGenerator = null)
        {
            var loot = new List<ItemWithQuantity>();
            // Without a supplied generator, results are not reproducible across calls.
            if (randomGenerator == null)
            {
                randomGenerator = new System.Random();
            }
            if (lootPolicy == LootPolicy.MultiLoot || lootPolicy == LootPolicy.FirstLoot)
            {
                foreach (var entry in lootTable)
                {
                    // Entries whose element reports it cannot be taken are skipped before their
                    // chance is even evaluated.
                    if (!entry.Loot.CanBeTaken(inventoryManager))
                    {
                        continue;
                    }
                    var chance = entry.chancesOfLoot.Evaluate(() => new ExpressionContext(inventoryManager, entry.Loot));
                    if (!Helpers.Random.Chances(randomGenerator, chance))
                    {
                        continue;
                    }

                    var totalLootQuantity = randomGenerator.Next(entry.quantityMin, entry.quantityMax + 1);
                    for (int i = 0; i < totalLootQuantity; i++)
                    {
                        // Each roll enumerates the element again, so a nested table generates
                        // fresh loot on every roll.
                        foreach (var lootItem in entry.Loot.EnumerateLoot(inventoryManager, randomGenerator))
                        {
                            AddItemOrIncreaseStackItemAmount(lootItem);
                        }
                    }

                    // FirstLoot breaks only after an entry passed its chance, so failed entries
                    // fall through to the next one.
                    if (lootPolicy == LootPolicy.FirstLoot)
                    {
                        break;
                    }
                }
                // Truncation keeps the first maxNumberOfLoot list entries in table order. Merged
                // stackables count as one entry. For example, with a cap of 2 and three results,
                // the third is dropped.
                if (lootPolicy == LootPolicy.MultiLoot && maxNumberOfLoot > 0 && loot.Count > maxNumberOfLoot)
                {
                    var maxLoot = new List<ItemWithQuantity>();
                    for (int i = 0; i < maxNumberOfLoot; i++)
                    {
                        maxLoot.Add(loot[i]);
                    }
                    loot = maxLoot;
                }
            }
            else if (lootPolicy == LootPolicy.SingleLoot)
            {
                var entries = new List<LootTableEntryBase>();
                var totalProbability = 0f;
                foreach (var entry in lootTable)
                {
                    if (entry.Loot.CanBeTaken(inventoryManager))
                    {
                        entries.Add(entry);
                        totalProbability += entry.chancesOfLoot.Evaluate(() =>
                            new ExpressionContext(inventoryManager, entry.Loot));
                    }
                }

                // This gives a value in [0, totalProbability). With no takeable entries or a zero
                // total, no entry satisfies random < weight, and the loot stays empty.
                var random = (float)randomGenerator.NextDouble() * totalProbability;
                foreach (var entry in entries)
                {
                    var probabilityOfEntry = entry.chancesOfLoot.Evaluate(() => new ExpressionContext(inventoryManager, entry.Loot));
                    // This is a cumulative weighted pick. With weights 1 and 3 (total 4) and
                    // random 2.5, the first check 2.5 < 1 fails, random becomes 1.5, and 1.5 < 3
                    // selects the second entry.
                    if (random < probabilityOfEntry)
                    {
                        var quantity = randomGenerator.Next(entry.quantityMin, entry.quantityMax + 1);
                        for (int i = 0; i < quantity; i++)
                        {
                            foreach (var lootItem in entry.Loot.EnumerateLoot(inventoryManager, randomGenerator))
                            {
                                AddItemOrIncreaseStackItemAmount(lootItem);
                            }
                        }
                        break;
                    }
                    random -= probabilityOfEntry;
                }
            }

            return loot;

            // A local function that closes over loot. Non-stackable items are always appended
            // separately, and stackable ones add their quantity to the first entry with the same
            // item.
            void AddItemOrIncreaseStackItemAmount(ItemWithQuantity itemWithQuantity)
            {
                if (!itemWithQuantity.item.Stackable)
                {
                    loot.Add(itemWithQuantity);
                    return;
                }
                var existingEntry = loot.Find(x => x.item == itemWithQuantity.item);
                if (existingEntry != null)
                {
                    existingEntry.quantity += itemWithQuantity.quantity;
                }
                else
                {
                    loot.Add(itemWithQuantity);
                }
            }
        }

        /// <summary>
        /// The whole table is generated on the first MoveNext, then yielded one entry at a time.
        /// </summary>
        public IEnumerable<ItemWithQuantity> EnumerateLoot(InventoryManager inventoryManager, System.Random randomGenerator)
        {
            var loot = GenerateLoot(inventoryManager, randomGenerator);
            foreach (var itemWithQuantity in loot)
            {
                yield return itemWithQuantity;
            }
        }


        /// <summary>
        /// SingleLoot can be taken only if at least one entry can; the other policies always report
        /// true, even when nothing could drop.
        /// </summary>
        public bool CanBeTaken(InventoryManager inventoryManager)
        {
            if (lootPolicy == LootPolicy.SingleLoot)
            {
                foreach (var entry in lootTable)
                {
                    if (entry.Loot.CanBeTaken(inventoryManager))
                    {
                        return true;
                    }
                }

                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
