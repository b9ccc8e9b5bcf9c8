/*
 * Makes a map marker's icon blink while the crystal at the marker's coordinates is activated,
 * using the blink handling inherited from InventoryMapPoiIconBlinker.
 */
using UnityEngine;

namespace EVROLIN.GameUI
{
	[RequireComponent(typeof(InventoryMapPoi))]
	public class InventoryMapPoiActivationCrystal : InventoryMapPoiIconBlinker
	{
		private Progression.ProgressionManager progressionManager;


		private void Awake()
		{
			// Awake runs before the base class's Start, so the manager is already cached when
			// Initialize first calls ShouldBlink. If the lookup fails, the field stays null and
			// the icon never blinks.
			this.progressionManager = GameManagers.TryGetManager<Progression.ProgressionManager>();
		}


		protected override bool ShouldBlink()
		{
			var inventoryMapPoi = this.GetComponent<InventoryMapPoi>();

			return this.progressionManager != null && this.progressionManager.IsCrystalActivated(inventoryMapPoi.MarkerData.coordinates);
		}
	}
}
