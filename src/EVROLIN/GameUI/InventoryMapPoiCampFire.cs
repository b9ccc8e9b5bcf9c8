/*
 * Picks one of three sprites for a camp fire map marker from run save data, looking at the
 * CampFire component found in the marker's POI prefab. The sprite is chosen once when the
 * component starts, and again each time it is re-enabled after that.
 */
using EVROLIN.GPE;
using UnityEngine;
using UnityEngine.UI;
namespace EVROLIN.GameUI
{
	[RequireComponent(typeof(InventoryMapPoi))]
	public class InventoryMapPoiCampFire : MonoBehaviour
	{
		[SerializeField] private Image campFireIcon;
		[SerializeField] private Sprite defaultIcon;
		[SerializeField] private Sprite usedIcon;
		[SerializeField] private Sprite withHeroIcon;
		
		private void OnEnable()
		{
			//Fix for race condition at start of game
			if(this.didStart)
			{
				this.Initialized();
			}
		}
		
		private void Start()
		{
			this.Initialized();
		}

		private void Initialized()
		{
			var inventoryMapPoi = this.GetComponent<InventoryMapPoi>();
			// If MarkerData is null, campFire ends up null and the error branch below runs.
			var campFire = inventoryMapPoi.MarkerData?.contentRef.PoiPrefab.GetComponentInChildren<CampFire>();
			if(campFire)
			{
				var recruitableCampFire = campFire.CampFireType == CampFireType.CampingHeroes;
				// If there is no active save, both recruited and campFireUsed are false, so a
				// CampingHeroes fire shows withHeroIcon.
				var recruited = recruitableCampFire && EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.recruitedCampFires.Contains(inventoryMapPoi.MarkerData.coordinates);
				var campFireUsed = EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.usedCampFires.Contains(inventoryMapPoi.MarkerData.coordinates);
				// Order of priority: a recruitable fire that has not been recruited shows the hero
				// icon, even if it is used. Otherwise a used fire shows usedIcon, and anything
				// else shows defaultIcon. For example, a recruited CampingHeroes fire that is also
				// in usedCampFires gets usedIcon.
				if(recruitableCampFire && !recruited)
				{
					this.campFireIcon.sprite = this.withHeroIcon;
					return;
				}
				else
				{
					if(campFireUsed)
					{
						this.campFireIcon.sprite = this.usedIcon;
						return;
					}
				}
				
				this.campFireIcon.sprite = this.defaultIcon;
			}
			else
			{
				Debug.LogError("Campfire component not found!");
			}
		}
		
	}
}
