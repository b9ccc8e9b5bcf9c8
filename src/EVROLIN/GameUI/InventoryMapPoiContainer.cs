/*
 * Holds a public InventoryMapPoi prefab reference and has no behavior of its own.
 */
using UnityEngine;

namespace EVROLIN.GameUI
{
	public class InventoryMapPoiContainer : MonoBehaviour
	{
		[PrefabWithComponentPicker]
		public InventoryMapPoi poiPrefab;
	}
}
