/*
 * Draws area previews on the grid: flood-fill tiles for a main area, with walls along its border,
 * plus highlighted sub-areas, breadcrumbs, push arrows, and fire and electrocution icons taken
 * from an effect preview. Tiles are cached per GridNodeID and only hidden on clear, so later
 * feedback reuses the same objects, while arrows and icons are destroyed and made again. Both
 * FeedbackArea overloads clear first, then draw the main area, the sub-areas and the breadcrumbs
 * in that order, so later layers restyle tiles placed by earlier ones. AddEffectPreview does not
 * clear and layers onto what is already shown.
 */
using System.Collections.Generic;
using Arrow;
using CardEngine;
using CardEngine.CardEffect;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Pool;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

public class AreaFeedback
{
	/// <summary>
	/// Pairs a sub-area with its own tile style, so one FeedbackArea call can draw several
	/// sub-areas in different styles. The style defaults to Blue.
	/// </summary>
	public class SubAreaWithStyle
	{
		public List<NavigationNode> subArea;
		public FloodFillTile.TileStyle tileStyle = FloodFillTile.TileStyle.Blue;
	}
	
	private readonly GameObject areaRoot;
	private PrefabPools prefabPools;
	/// <summary>
	/// Tile cache keyed by grid cell. Entries are never removed; ClearArea only hides them and
	/// GetOrCreateTile shows them again.
	/// </summary>
	private readonly Dictionary<GridNodeID, FloodFillTile> tilesGao = new();
	private readonly List<ArrowRenderer> pushArrows = new();
	private readonly List<GameObject> fireIcons = new();
	private readonly List<GameObject> electricityIcons = new();

	public AreaFeedback()
	{
		// Tiles and push arrows are parented under this root, so destroying it in OnDestroy
		// removes them together.
		areaRoot = new ("Area Feedback");
	}

	public void ClearArea()
	{
		foreach (var tile in tilesGao.Values)
		{
			// Tiles are only deactivated, not destroyed, so their cache entries remain usable.
			tile.gameObject.SetActive(false);
		}
		
		foreach (var arrow in pushArrows)
		{
			GaoHelpers.DestroyGao (arrow);
		}
		
		pushArrows.Clear();
		
		foreach (var icon in fireIcons)
		{
			GaoHelpers.DestroyGao(icon);
		}
		fireIcons.Clear();
		
		foreach (var icon in electricityIcons)
		{
			GaoHelpers.DestroyGao(icon);
		}
		electricityIcons.Clear();
	}

	public void FeedbackArea(List<NavigationNode> mainArea, List<NavigationNode> subArea = null, List<NavigationNode> breadCrums = null, FloodFillTile.TileStyle tileStyle = FloodFillTile.TileStyle.Blue, bool useWall = true)
	{
		ClearArea();
		
		DisplayMainArea(mainArea, tileStyle, useWall);
		
		DisplaySubArea(subArea, tileStyle);
		
		DisplayBreadCrums(breadCrums);
	}
	
	/// <summary>
	/// A null subAreaWithStyle draws no sub-areas; each entry is drawn in its own style.
	/// </summary>
	public void FeedbackArea(List<NavigationNode> mainArea, List<SubAreaWithStyle> subAreaWithStyle, List<NavigationNode> breadCrums = null, FloodFillTile.TileStyle tileStyle = FloodFillTile.TileStyle.Blue, bool useWall = true)
	{
		ClearArea();
		
		DisplayMainArea(mainArea, tileStyle, useWall);
		
		if (subAreaWithStyle != null)
		{
			foreach (var area in subAreaWithStyle)
			{
				DisplaySubArea(area.subArea, area.tileStyle);
			}
		}

		DisplayBreadCrums(breadCrums);
	}

	private void DisplayMainArea(List<NavigationNode> mainArea, FloodFillTile.TileStyle tileStyle, bool useWall)
	{
		if (mainArea != null)
		{
			// The pooled list goes back to the pool when the using block ends, so it must not be
			// kept beyond it.
			using (CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var allCellInMainArea))
			{
				// Makes sure the list starts empty before cells from every area node are gathered
				// into it.
				allCellInMainArea.Clear();

				// Get all cells in area as cells
				foreach (var areaNode in mainArea)
				{
					// One node may cover several grid cells. All of them are collected first so
					// that the wall test below sees the whole area.
					areaNode.GetUnderlyingCells(allCellInMainArea);
				}

				// Display the cells and the walls
				foreach (var underlyingCell in allCellInMainArea)
				{
					// Every underlying cell is cast to GridNode; any other type throws
					// InvalidCastException.
					var actualCell = (GridNode) underlyingCell;
					
					var floodFillTile = GetOrCreateTile(underlyingCell);

					if (useWall)
					{
						for (var k = 0; k < actualCell.neighboors.Length; k++)
						{
                            var currentNeighboor = actualCell.neighboors[k];
							// A wall goes on side k when that neighbour is invalid or not in the
							// area; e.g. a lone cell gets a wall on every side. Each test scans
							// the whole cell list.
							if (!currentNeighboor.IsValid() ||
							    !allCellInMainArea.Exists(otherCell => otherCell.GridNodeID == currentNeighboor))
							{
								floodFillTile.AddWall(k);
							}
						}
					}

					floodFillTile.DisplayTile(tileStyle);
				}
			}
		}
	}

	private void DisplaySubArea(List<NavigationNode> subArea, FloodFillTile.TileStyle tileStyle)
	{
		if (subArea != null)
		{
			foreach (var subAreaCell in subArea)
			{
				using (CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var subAreaUnderlyingCells))
				{
					subAreaCell.GetUnderlyingCells(subAreaUnderlyingCells);

					foreach (var underlyingCell in subAreaUnderlyingCells)
					{
						var floodFillTile = GetOrCreateTile(underlyingCell);
						// Sub-areas are drawn after the main area, so a cell in both ends up
						// highlighted in the sub-area style.
						floodFillTile.SetHighlighted(true);
						floodFillTile.DisplayTile(tileStyle);
					}
				}
			}
		}
	}

	private void DisplayBreadCrums(List<NavigationNode> breadCrums)
	{
		if (breadCrums != null)
		{
			foreach (var breadcrum in breadCrums)
			{
				// Breadcrumb nodes are used directly, not expanded into underlying cells. A
				// breadcrumb outside the drawn areas gets a new tile of its own.
				var floodFillTile = GetOrCreateTile(breadcrum);
				floodFillTile.DisplayBreadCrums(true);
			}
		}
	}
	
	public void AddEffectPreview(EffectPreview effectPreview)
	{
		if (effectPreview == null)
		{
			return;
		}
		
		if (effectPreview.pushPreviews != null)
		{
			foreach (var pushInfo in effectPreview.pushPreviews)
			{
				AddPushArrows(pushInfo);
			}
		}
		
		if (effectPreview.firePreviews != null)
		{
			// The pool manager is looked up on the first icon request and then cached for later
			// calls.
			prefabPools ??= GameManagers.GetManager<PrefabPools>();
			
			foreach (var firePreview in effectPreview.firePreviews)
			{
				var firePrefab = prefabPools.GetFromPool(GlobalSettings.UISettings.firePropagationPrefab);

				firePrefab.transform.SetPositionAndRotation(firePreview.cell.GetPosition(), Quaternion.identity);

				if (firePrefab.TryGetComponent<CellIcon>(out var cellIcon))
				{
					cellIcon.SetNavigationNode(firePreview.cell);
				}
				
				// Kept here so the next ClearArea removes it.
				fireIcons.Add(firePrefab);
			}
		}
		
		if (effectPreview.electrocutionPreviews != null)
		{
			prefabPools ??= GameManagers.GetManager<PrefabPools>();
			
			foreach (var electrocutionPreview in effectPreview.electrocutionPreviews)
			{
				var firePrefab = prefabPools.GetFromPool(GlobalSettings.UISettings.electrocutionPrefab);

				firePrefab.transform.SetPositionAndRotation(electrocutionPreview.cell.GetPosition(), Quaternion.identity);

				if (firePrefab.TryGetComponent<CellIcon>(out var cellIcon))
				{
					cellIcon.SetNavigationNode(electrocutionPreview.cell);
				}
				
				electricityIcons.Add(firePrefab);
			}
		}

		// Each path is drawn as highlighted Blue tiles in the same way as a sub-area, but with no
		// clear first, so it merges with the tiles already shown.
		if (effectPreview.paths != null)
		{
			foreach (var subArea in effectPreview.paths)
			{
				foreach (var subAreaCell in subArea)
				{
					using (CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var subAreaUnderlyingCells))
					{
						subAreaCell.GetUnderlyingCells(subAreaUnderlyingCells);

						foreach (var underlyingCell in subAreaUnderlyingCells)
						{
							var floodFillTile = GetOrCreateTile(underlyingCell);
							floodFillTile.SetHighlighted(true);
							floodFillTile.DisplayTile(FloodFillTile.TileStyle.Blue);
						}
					}
				}
			}
		}
	}
	
	private void AddPushArrows(PushPreview pushInfo)
	{
		var pushArrow = Object.Instantiate(GlobalSettings.CardEngine.targetArrow, areaRoot.transform);
		pushArrow.SetUpwards (Vector3.up);
		pushArrow.SetHeight (0.25f);
		pushArrow.SetSegmentLength (1.0f);
		// Both arrow endpoints are raised by 0.25 on Y.
		pushArrow.SetPositions (pushInfo.pushStart + Vector3.up * 0.25f, pushInfo.pushDestination + Vector3.up * 0.25f);
		// If the destination lies more than about 0.71 units from the intersection (squared
		// distance above 0.5), the regular colour is used, otherwise the friendly one; e.g. 1 unit
		// apart gives 1 > 0.5, so regular.
		pushArrow.SetColor ((pushInfo.pushDestination - pushInfo.pushIntersection).sqrMagnitude > 0.5f ? GlobalSettings.CardEngine.regularTargetColor : GlobalSettings.CardEngine.friendlyTargetColor);

		pushArrows.Add(pushArrow);
	}

	private FloodFillTile GetOrCreateTile(NavigationNode cell)
	{
		if (tilesGao.TryGetValue(cell.GridNodeID, out var tile))
		{
			tile.gameObject.SetActive(true);
			return tile;
		}
		
		var tilePosition = cell.GetPosition();
		if (cell.HasFlag(CellFlags.ShallowWater))
		{
			// Shallow-water tiles are raised by 0.5. The position is set only when a tile is
			// created, so a cached tile keeps its first position.
			tilePosition.y += 0.5f;
		}

		var newTile = Object.Instantiate(GlobalSettings.Settings.floodFillPrefab, tilePosition, cell.GetRotation(), areaRoot.transform);
		tilesGao[cell.GridNodeID] = newTile;

		return newTile;
	}
	
	public void OnDestroy()
	{
		if (areaRoot != null)
		{
			Object.Destroy(areaRoot);
		}
	}
}
