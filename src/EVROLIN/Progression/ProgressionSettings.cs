/*
 * Settings asset holding three item descriptor references, one each for common, rare and legendary
 * card upgrades, for other code to read.
 */
using EVROLIN.Inventory;
using UnityEngine;

namespace EVROLIN.Progression
{
    [CreateAssetMenu(fileName = "ProgressionSettings", menuName = "Shining Legacy/Global Settings/Progression Settings")]
    public class ProgressionSettings : ScriptableObject
    {
        private const string itemGroup = "Items";
        public ItemDescriptor commonCardUpgradeItem;
        public ItemDescriptor rareCardUpgradeItem;
        public ItemDescriptor legendaryCardUpgradeItem;
    }
}
