/*
 * Opens the inventory on a chosen tab: tabsIndex selects an entry of the tabs list, whose
 * ActivateTab turns the other tabs off.
 */
using System;
using System.Collections.Generic;
using EVROLIN.WorldMap;
using UnityEngine;

namespace GameUI
{
	[Serializable]
	public class InventoryPopupParameters : PopupParameters
	{
		public int tabsIndex;
	}

	public class InventoryPopup : PopupWithParameters<InventoryPopupParameters>
	{
		[SerializeField] private List<InventoryTabController> tabs = new List<InventoryTabController>();
		[SerializeField] private InventoryTabController miniMapTab;

		private void Awake()
		{
			if (miniMapTab != null)
			{
				// The mini-map tab appears only when the world map object carries a
				// MiniMapGenerator.
				miniMapTab.gameObject.SetActive(GameManagers.WorldMap.GetComponent<MiniMapGenerator>() != null);
			}
		}

		public override void Open(GameObject parent, InventoryPopupParameters popupParameters)
		{
			// tabsIndex must be inside the tabs list; LootPopup opens this with 3, which needs at
			// least four entries.
			tabs[popupParameters.tabsIndex].ActivateTab();
		}
	}
}
