using System.Collections.Generic;

namespace EVROLIN.Inventory
{
    // What a loot table entry can give: an item or another loot table.
    public interface ILootTableElement
    {
        bool CanBeTaken(InventoryManager inventoryManager);
        /// <summary>
        /// Randomness comes from the caller's generator, so a single seeded generator can drive a
        /// whole roll.
        /// </summary>
        IEnumerable<ItemWithQuantity> EnumerateLoot(InventoryManager inventoryManager, System.Random randomGenerator);
    }
}
