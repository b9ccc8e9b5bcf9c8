/*
 * Tooltip content for a camp fire where a hero is waiting. InventoryMapPoiToolTip asks
 * ShouldOpenToolTip on the template before cloning it. On the clone, Start requests a preview
 * instance of the dispatched hero prefab and shows that hero's information. OnDestroy releases the
 * preview again.
 */
using EVROLIN.Save;
using UnityEngine;

namespace EVROLIN.GameUI
{
	public class InventoryMapPoiCampFireToolTip : MonoBehaviour, InventoryMapPoiToolTip.ICustomBehavior
	{
		[SerializeField]
		private global::GameUI.CharacterInformation characterInformation;
		
		private PrefabPreviewManager prefabPreviewManager;
		private PrefabPreviewManager.PreviewId previewId;
		
		
		public bool ShouldOpenToolTip(InventoryMapPoi inventoryMapPoi)
		{
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMap.WorldMapComponent>();
			var dispatchTarget = inventoryMapPoi.MarkerData.contentRef.GetDispatchTarget();
			// The tooltip opens only when there is a dispatch target, a Hero has been dispatched
			// to these coordinates, and the fire is not in recruitedCampFires. With no active
			// save, the ?. yields null, and null != true holds, so the tooltip still opens.
			if(dispatchTarget && worldMap.GetDispatchedData<Hero>(dispatchTarget.dispatchConfig, inventoryMapPoi.MarkerData.coordinates) != null && EVROLIN.Save.SaveDataSingleton<RunSaveData>.ActiveSave?.recruitedCampFires.Contains(inventoryMapPoi.MarkerData.coordinates) != true)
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
			// By the time this Start runs, the clone's InventoryMapPoiToolTip has received its poi
			// from TryOpenToolTip, so MarkerData resolves.
			var inventoryMapPoiToolTip = this.GetComponent<InventoryMapPoiToolTip>();
			
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMap.WorldMapComponent>();
			var dispatchTarget = inventoryMapPoiToolTip.MarkerData.contentRef.GetDispatchTarget();
			var dispatchedHeroPrefab = worldMap.GetDispatchedData<Hero>(dispatchTarget.dispatchConfig, inventoryMapPoiToolTip.MarkerData.coordinates);
			// The preview is a managed instance of the prefab, and the Hero shown below is read
			// from it. The id is kept so that OnDestroy can release the preview.
			this.previewId = this.prefabPreviewManager.RequestPreview(dispatchedHeroPrefab.gameObject);
			var heroPreview = this.prefabPreviewManager.GetPreviewGao(this.previewId);
			
			this.characterInformation.DisplayCharacterInformation(heroPreview.GetComponent<Hero>(), true, true, true, true, false, null, null);
		}
		
		private void OnDestroy()
		{
			if(this.previewId.IsSet())
			{
				this.prefabPreviewManager.ReleasePreview(this.previewId);
			}
		}
	}
}
