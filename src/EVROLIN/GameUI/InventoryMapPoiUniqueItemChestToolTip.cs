/*
 * Tooltip content for a chest holding a unique item. InventoryMapPoiToolTip asks ShouldOpenToolTip
 * on the template, which allows the tooltip only while an ItemDescriptor is dispatched to the
 * marker's coordinates and the chest has not been opened. On the clone, Start looks up that item
 * again and shows it in itemDisplay.
 */
using EVROLIN.Inventory;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using UnityEngine;

namespace EVROLIN.GameUI
{
	public class InventoryMapPoiUniqueItemChestToolTip : MonoBehaviour, InventoryMapPoiToolTip.ICustomBehavior
	{
		[SerializeField]
		private global::GameUI.InventoryItemDisplay itemDisplay;
		
		
		public bool ShouldOpenToolTip(InventoryMapPoi inventoryMapPoi)
		{
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
			var dispatchTarget = inventoryMapPoi.MarkerData.contentRef.GetDispatchTarget();
			// The tooltip opens only when there is a dispatch target, an item has been dispatched
			// to these coordinates, and the coordinates are not in the active run's openChests.
			if(dispatchTarget && worldMap.GetDispatchedData<ItemDescriptor>(dispatchTarget.dispatchConfig, inventoryMapPoi.MarkerData.coordinates) != null && !EVROLIN.Save.SaveDataSingleton<RunSaveData>.ActiveSave.openChests.Contains(inventoryMapPoi.MarkerData.coordinates))
			{
				return true;
			}

			return false;
		}
		
		
		void Awake()
		{
		}

		void Start()
		{
			// This runs on the clone after TryOpenToolTip has given its tooltip a poi, so
			// MarkerData is available here.
			var inventoryMapPoiToolTip = this.GetComponent<InventoryMapPoiToolTip>();

			var worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
			var dispatchTarget = inventoryMapPoiToolTip.MarkerData.contentRef.GetDispatchTarget();
			var item = worldMap.GetDispatchedData<ItemDescriptor>(dispatchTarget.dispatchConfig, inventoryMapPoiToolTip.MarkerData.coordinates);
			
			this.itemDisplay.Setup(item, 1, null);
		}
	}
}
