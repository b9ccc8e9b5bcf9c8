/*
 * Serializable pairing of an item descriptor with a count and optional per-instance data, which is
 * null when the constructor omits it.
 */
using System;

namespace EVROLIN.Inventory
{
    [Serializable]
    public class ItemWithQuantity
    {
        public ItemDescriptor item;
        public int quantity;
        public ItemDescriptor.InstanceData instanceData;

        public ItemWithQuantity(ItemDescriptor item, int quantity, ItemDescriptor.InstanceData instanceData = null)
        {
            this.item = item;
            this.quantity = quantity;
            this.instanceData = instanceData;
        }
    }
}
