/*
 * Makes a map marker's icon blink once the progression manager reports that all crystals are
 * activated. If the manager is absent, the icon never blinks.
 */
using UnityEngine;

namespace EVROLIN.GameUI
{
	[RequireComponent(typeof(InventoryMapPoi))]
	public class InventoryMapPoiStatue : InventoryMapPoiIconBlinker
	{
		private Progression.ProgressionManager progressionManager;

		private void Awake()
		{
			this.progressionManager = GameManagers.TryGetManager<Progression.ProgressionManager>();
		}

		protected override bool ShouldBlink()
		{
			return this.progressionManager != null && this.progressionManager.AreAllCrystalsActivated();
		}
	}
}
