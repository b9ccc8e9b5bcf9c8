/*
 * Forces an immediate save of the island save data when the effect is applied, then ends after one
 * frame.
 */
using System.Collections;
using EVROLIN.Save;

namespace EVROLIN.Inventory.ItemEffect
{
    [System.Serializable]
    public class SaveIslandData : ItemEffectBase
    {
        protected override IEnumerator OnApplyEffect(ItemEffectContext effectContext)
        {
            SaveDataSingleton<IslandSaveData>.ForceSave();
            yield return null;
        }
        
    }
}
