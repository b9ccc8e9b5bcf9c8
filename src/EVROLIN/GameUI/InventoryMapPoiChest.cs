/*
 * Hides a chest's map marker each time it is enabled, if the active run save lists the marker's
 * coordinates as an opened chest. With no active save, the marker stays visible.
 */
using UnityEngine;

namespace EVROLIN.GameUI
{
	[RequireComponent(typeof(InventoryMapPoi))]
	public class InventoryMapPoiChest : MonoBehaviour
	{
		private void OnEnable()
		{
			var inventoryMapPoi = this.GetComponent<InventoryMapPoi>();
			if(EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.openChests.Contains(inventoryMapPoi.MarkerData.coordinates))
			{
				this.gameObject.SetActive(false);
			}
		}
	}
}
