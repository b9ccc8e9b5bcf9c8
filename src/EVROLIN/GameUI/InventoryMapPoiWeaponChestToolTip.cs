/*
 * Tooltip content for a chest holding a weapon. ShouldOpenToolTip allows the tooltip only while a
 * prefab is dispatched to the marker's coordinates and the chest is still closed. On the clone,
 * Start requests a preview instance of that prefab and shows its HeroWeapon in weaponDisplay.
 * OnDestroy releases the preview, using the id stored in Start.
 */
using EVROLIN.Save;
using UnityEngine;

namespace EVROLIN.GameUI
{
	public class InventoryMapPoiWeaponChestToolTip : MonoBehaviour, InventoryMapPoiToolTip.ICustomBehavior
	{
		[SerializeField]
		private WeaponDisplay weaponDisplay;
		
		
		private PrefabPreviewManager prefabPreviewManager;
		private PrefabPreviewManager.PreviewId previewId;
		
		
		public bool ShouldOpenToolTip(InventoryMapPoi inventoryMapPoi)
		{
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMap.WorldMapComponent>();
			var dispatchTarget = inventoryMapPoi.MarkerData.contentRef.GetDispatchTarget();
			// The dispatched data is read as a plain GameObject prefab. Any non-null prefab at
			// these coordinates counts, together with a dispatch target and a chest not listed in
			// openChests.
			if(dispatchTarget && worldMap.GetDispatchedData<GameObject>(dispatchTarget.dispatchConfig, inventoryMapPoi.MarkerData.coordinates) != null && !EVROLIN.Save.SaveDataSingleton<RunSaveData>.ActiveSave.openChests.Contains(inventoryMapPoi.MarkerData.coordinates))
			{
				return true;
			}

			return false;
		}
		
		
		void Awake()
		{
			this.prefabPreviewManager = GameManagers.GetManager<PrefabPreviewManager>();
		}

		void Start()
		{
			var inventoryMapPoiToolTip = this.GetComponent<InventoryMapPoiToolTip>();
			
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMap.WorldMapComponent>();
			var dispatchTarget = inventoryMapPoiToolTip.MarkerData.contentRef.GetDispatchTarget();
			var dispatchedWeaponPrefab = worldMap.GetDispatchedData<GameObject>(dispatchTarget.dispatchConfig, inventoryMapPoiToolTip.MarkerData.coordinates);
			// The weapon shown below comes from the preview instance rather than the prefab
			// itself. The id is stored so the preview can be released when this tooltip is
			// destroyed.
			this.previewId = this.prefabPreviewManager.RequestPreview(dispatchedWeaponPrefab);
			var weaponPreview = this.prefabPreviewManager.GetPreviewGao(this.previewId);
			
			this.weaponDisplay.Setup(weaponPreview.GetComponent<HeroWeapon>(), null, null, null, true);
		}
		
		private void OnDestroy()
		{
			// The preview is released only if Start actually obtained an id.
			if(this.previewId.IsSet())
			{
				this.prefabPreviewManager.ReleasePreview(this.previewId);
			}
		}
	}
}
